/*
 * A Windows Forms control for editing an animation: it holds the edited Animation and its current
 * Slice, the view mode, the splitter positions, the time and value ranges, and the static pens,
 * brushes, string formats and images used to draw them. Setting Animation moves every event
 * subscription to the new object and selects its first slice, or resets the ranges when it has
 * none. Setting Slice, or changing ViewMode, clears the six per-item data groups and the key-frame
 * selection, which belong to the previous context. While Monitor is on, playback events move the
 * time line, and the logic view can be printed on a single page.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

using System.Windows.Forms;
using System.ComponentModel;

using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;

// This is the main control of the Animation Editor

namespace Zalrafen.Designer
{
	internal partial class AnimationEditControl : Control, ISupportInitialize
	{
		/// <summary>
		/// Raised through OnPerformingAction with a text naming the action; handlers receive this
		/// control as sender.
		/// </summary>
		public event PerformingActionHandler	PerformingAction;
		private void OnPerformingAction(string action)
		{
			// With no subscribers the call does nothing.
			if (PerformingAction != null)
				PerformingAction(this, action);
		}
		/// <summary>
		/// Shares the handler type with PerformingAction but is always raised with a null action
		/// text.
		/// </summary>
		public event PerformingActionHandler	RevertAction;
		private void OnRevertAction()
		{
			if (RevertAction != null)
				RevertAction(this, null);
		}


		/// <summary>
		/// The setter always unhooks before it hooks. Setting true twice therefore still leaves one
		/// subscription, and setting false leaves none.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Monitor
		{
			get
			{
				return monitor;
			}
			set
			{
				UnhookMonitor();
				monitor = value;
				HookMonitor();
			}
		}
		/// <summary>
		/// Read by HookMonitor. Changing it only takes effect through the Monitor setter.
		/// </summary>
		bool		monitor;
		/// <summary>
		/// Used as a set of components: SetHeCeSelection stores null values, so only the keys
		/// matter.
		/// </summary>
		Hashtable	treeHighLight = new Hashtable();

		/// <summary>
		/// Does not check the monitor flag, so it also removes a subscription made while monitoring
		/// was on.
		/// </summary>
		private void UnhookMonitor()
		{
			if (animation != null)
				animation.AnimationMonitor -= new AnimationMonitorEventHandler(animation_AnimationMonitor);
		}

		/// <summary>
		/// Subscribes only when there is an animation and monitoring is on. The Animation setter
		/// calls this after switching objects.
		/// </summary>
		private void HookMonitor()
		{
			if (animation != null && monitor)
				animation.AnimationMonitor += new AnimationMonitorEventHandler(animation_AnimationMonitor);
		}

		/// <summary>
		/// The parameter shadows the field. Events from any animation other than the edited one are
		/// ignored.
		/// </summary>
		private void animation_AnimationMonitor(IAnimation animation, AnimationMonitorEventArgs am)
		{
			if (animation == this.animation)
			{
				// Playback of the shown slice moves the time line directly to the reported time.
				if (slice != null && slice == am.Slice)
				{
					double	time	= am.Time;
					// Negative times are clamped. A reported time of -0.5 puts the time line at 0.
					if (time < 0)
						time = 0;
					// An unchanged position returns early, so repeated monitor events cause no
					// repaint.
					if (time == timeLine)
						return;
					timeLine = time;
					UpdateTimeLineString();
					Invalidate();
				}
				else if (am.Mode == AnimateMode.Jump && am.State != null && slice != null)
				{
					// Only the first mark that refers to the current slice is used. The method
					// returns right after it.
					foreach (StateMark mk in am.State.Marks)
					{
						if (mk.Slice == slice)
						{
							double	time	= mk.Position;
							if (time < 0)
								time = 0;
							if (time == timeLine)
								return;
							timeLine = time;
							UpdateTimeLineString();
							Invalidate();
							return;
						}
					}
				}
			}
		}


		/// <summary>
		/// Replaces the whole highlight set. A null selection only clears it, and duplicate entries
		/// collapse into one key.
		/// </summary>
		public void SetHeCeSelection(IVComponent[] selection)
		{
			treeHighLight.Clear();
			if (selection != null)
			{
				for (int i = 0; i < selection.Length; i++)
					treeHighLight[selection[i]] = null;
			}
			Invalidate();
		}
		/// <summary>
		/// Returns false for a null or different animation. Otherwise the cached tree-node data
		/// decides: any selection state other than No counts as selected.
		/// </summary>
		internal bool CheckTreeNodeSelected(ChannelTreeNode treeNode, Animation animation)
		{
			if (animation == this.animation && animation != null)
			{
				TreeNodeDT		dt = treeNodeDTGroup.Get(treeNode);
				return dt.Selection != TreeNodeSelection.No;
			}
			else
				return false;
		}

		/// <summary>
		/// Created on first use and reused, so the PrintPage handler is attached only once.
		/// </summary>
		PrintDocument	printDocument	= null;
		PageSetupDialog	printSetupDialog= null;
		/// <summary>
		/// Does nothing without an animation. With printNow false it only shows the page setup
		/// dialog, which is created once and bound to the same document, so its settings apply to
		/// later prints.
		/// </summary>
		public void PrintLogic(bool printNow)
		{
			if (animation == null)
				return;
			if (printDocument == null)
			{
				printDocument	= new PrintDocument();
				printDocument.PrintPage	+= new PrintPageEventHandler(printDocument_PrintPage);
			}
			if (!printNow)
			{
				if (printSetupDialog == null)
				{
					printSetupDialog	= new PageSetupDialog();
					printSetupDialog.Document	= printDocument;
				}
				printSetupDialog.ShowDialog();
			}
			else
			{
				printDocument.Print();
			}
		}

		/// <summary>
		/// ZoomViewLogic fits the logic view into the page margins, which moves the view. The
		/// finally block puts logicPos back even if painting throws. Output is always exactly one
		/// page.
		/// </summary>
		private void printDocument_PrintPage(object sender, PrintPageEventArgs e)
		{
			Point	savePos	= this.logicPos;
			ZoomViewLogic(e.MarginBounds);
			try
			{
				PaintLogic(e.Graphics, true);
				e.HasMorePages	= false;
			}
			finally
			{
				this.logicPos	= savePos;
			}
		}

		/// <summary>
		/// Each group of three arrays is used in parallel by index: seven entries in the plain
		/// groups and eight in the f groups.
		/// </summary>
		private static double[]	factor25	= new double[] { 1, 5, 5, 10, 2, 3, 10 };
		private static int[]	div25sub	= new int[] { 5, 5, 5, 6, 3, 5, 3 };
		private static int[]	div25main	= new int[] { 25, 10, 10, 6, 6, 10, 6 };
		private static double[]	factor25f	= new double[] { 1, 2, 5, 5, 10, 2, 3, 10 };
		private static int[]	div25fsub	= new int[] { 5, 5, 5, 5, 6, 3, 5, 3 };
		private static int[]	div25fmain	= new int[] { 5, 5, 5, 10, 6, 6, 10, 6 };

		private static double[]	factor30	= new double[] { 1, 3, 5, 10, 2, 3, 10 };
		private static int[]	div30sub	= new int[] { 5, 5, 5, 6, 3, 5, 3 };
		private static int[]	div30main	= new int[] { 15, 10, 10, 6, 6, 10, 6 };
		private static double[]	factor30f	= new double[] { 1, 2, 3, 5, 10, 2, 3, 10 };
		private static int[]	div30fsub	= new int[] { 5, 5, 5, 5, 6, 3, 5, 3 };
		private static int[]	div30fmain	= new int[] { 5, 5, 10, 10, 6, 6, 10, 6 };

		/// <summary>
		/// Shared by all instances and built once in the static constructor.
		/// </summary>
		private static StringFormat	fmtCenter;
		private static StringFormat	fmtNearTrimmed;
		private static StringFormat	fmtCenterTrimmed;
		private static StringFormat	fmtAnnotation;

		private static Image	stateIconSel;
		private static Image	stateIcon;
		private static Image	stateIconSh;
		private static Image	stateIconB;
		private static Image	stateIconBD;
		private static Image	stateIconE;
		private static Image	stateIconED;
		private static Image	stateIconP;
		private static Image	SstateIcon;
		private static Image	SstateIconSh;
		private static Image	SstateIconB;
		private static Image	SstateIconBD;
		private static Image	SstateIconE;
		private static Image	SstateIconED;
		private static Image	SstateIconP;

		/// <summary>
		/// Runs once per type. Every format starts from GenericTypographic. Icons are read from
		/// resources embedded in the AnimationEditor assembly.
		/// </summary>
		static AnimationEditControl()
		{
			fmtCenter					= new StringFormat(StringFormat.GenericTypographic);
			fmtCenter.Alignment			= StringAlignment.Center;
			fmtCenter.LineAlignment		= StringAlignment.Center;
			fmtCenter.Trimming			= StringTrimming.None;

			fmtNearTrimmed				= new StringFormat(StringFormat.GenericTypographic);
			fmtNearTrimmed.Alignment			= StringAlignment.Near;
			fmtNearTrimmed.LineAlignment		= StringAlignment.Center;
			fmtNearTrimmed.Trimming				= StringTrimming.EllipsisCharacter;

			fmtCenterTrimmed			= new StringFormat(StringFormat.GenericTypographic);
			fmtCenterTrimmed.Alignment		= StringAlignment.Center;
			fmtCenterTrimmed.LineAlignment	= StringAlignment.Center;
			fmtCenterTrimmed.Trimming		= StringTrimming.EllipsisCharacter;

			fmtAnnotation					= new StringFormat(StringFormat.GenericTypographic);
			fmtAnnotation.Alignment			= StringAlignment.Center;
			fmtAnnotation.LineAlignment		= StringAlignment.Center;
			// Clearing NoWrap lets annotation text wrap over several lines, with trimming at a
			// word boundary.
			fmtAnnotation.FormatFlags &= ~StringFormatFlags.NoWrap;
			fmtAnnotation.Trimming				= StringTrimming.EllipsisWord;

			stateIconSel	= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.StateSel.png"));
			stateIcon		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.State.png"));
			stateIconB		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.StateB.png"));
			stateIconBD		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.StateBD.png"));
			stateIconE		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.StateE.png"));
			stateIconED		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.StateED.png"));
			stateIconP		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.StateP.png"));
			stateIconSh		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.StateShadow.png"));
			SstateIcon		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.SState.png"));
			SstateIconB		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.SStateB.png"));
			SstateIconBD	= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.SStateBD.png"));
			SstateIconE		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.SStateE.png"));
			SstateIconED	= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.SStateED.png"));
			SstateIconP		= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.SStateP.png"));
			SstateIconSh	= Image.FromStream(typeof(AnimationEditor).Assembly.GetManifestResourceStream("AnimEdit.Images.SStateShadow.png"));
		}

		/// <summary>
		/// UserPaint with DoubleBuffer makes the control draw everything itself without flicker.
		/// ResizeRedraw repaints on every size change, and Selectable lets it take keyboard focus.
		/// </summary>
		public AnimationEditControl()
		{
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.DoubleBuffer, true);
			SetStyle(ControlStyles.Selectable, true);
			SetStyle(ControlStyles.ResizeRedraw, true);
			
			toolTip	= new ToolTip();

			// Every data group and the key-frame selection receive this control as their owner.
			this.kfSelection = new KFSelection(this);
			this.kfSelection.Changed += new EventHandler(kfSelection_Changed);

			this.treeNodeDTGroup	= new TreeNodeDTGroup(this);
			this.channelDTGroup		= new ChannelDTGroup(this);
			this.markerDTGroup		= new MarkerDTGroup(this);
			this.stateDTGroup		= new StateDTGroup(this);
			this.connectionDTGroup	= new ConnectionDTGroup(this);
			this.keyFrameDTGroup	= new KeyFrameDTGroup(this);

			// Needed for the drag-and-drop tracking held in dragNodeOverNode and
			// dragNodeOverNodeTop.
			AllowDrop = true;

			// This static event keeps a reference to the control, so Dispose below
			// removes the handler.
			VDesigner.EditorService += new EditorServiceHandler(VDesigner_EditorService);
		}

		/// <summary>
		/// Only an explicit dispose removes the static handler and frees the tool tip. The null
		/// assignment keeps SetToolTip from using a disposed tool tip.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				VDesigner.EditorService -= new EditorServiceHandler(VDesigner_EditorService);
			if (disposing && toolTip != null)
			{
				toolTip.Dispose();
				toolTip	= null;
			}
			base.Dispose (disposing);
		}

		public void BeginInit()
		{
		}
		/// <summary>
		/// Font sizes and the time-line text are computed here, once initialization has finished,
		/// and not in the constructor.
		/// </summary>
		public void EndInit()
		{
			Font	= Font;
			UpdateFontSizes(null);
			UpdateTimeLineString();
		}

		/// <summary>
		/// Font-derived measures used for layout, set by UpdateFontSizes.
		/// </summary>
		int			fontHeight;
		int			fontWidthOneChar;
		int			sliceBarHeight;
		int			scaleHeight;
		Font		fontBold;

		ToolTip		toolTip;
		
		/// <summary>
		/// Null is treated as empty text. The last text is cached, so the tool tip is only touched
		/// when the text changes; because the cache starts null, the first empty text is still
		/// applied.
		/// </summary>
		private void SetToolTip(string str)
		{
			if (str == null)
				str = "";
			if (toolTip != null)
			{
				if (lastToolTip != str)
				{
					toolTip.SetToolTip(this, str);
					lastToolTip	= str;
				}
			}
		}
		private string	lastToolTip;

		Animation	animation;

		/// <summary>
		/// Assigning the current value does nothing. Otherwise all seven handlers and the monitor
		/// move from the old animation to the new one, the first slice is selected, other editors
		/// are told to repaint, and AnimationChanged is raised.
		/// </summary>
		public Animation Animation
		{
			get
			{
				return animation;
			}
			set
			{
				if (animation != value)
				{
					if (animation != null)
					{
						animation.Disposed -= new EventHandler(animation_Disposed);
						animation.AnimationChanged -= new AnimationChangedEventHandler(animation_AnimationChanged);
						animation.InterfacedChannelsChanged -= new AnimationChangedEventHandler(animation_InterfacedChannelsChanged);
						animation.AnimationTypeChanged -= new EventHandler(animation_AnimationTypeChanged);
						animation.Channels.ChannelAdded -= new ChannelEventHandler(Channels_ChannelAdded);
						animation.Channels.ChannelRemoved -= new ChannelEventHandler(Channels_ChannelRemoved);
						animation.Channels.ChannelMoved -= new ChannelEventHandler(Channels_ChannelMoved);
						UnhookMonitor();
					}
					animation = value;
					if (animation != null)
					{
						animation.Disposed +=  new EventHandler(animation_Disposed);
						animation.AnimationChanged += new AnimationChangedEventHandler(animation_AnimationChanged);
						animation.InterfacedChannelsChanged += new AnimationChangedEventHandler(animation_InterfacedChannelsChanged);
						animation.AnimationTypeChanged += new EventHandler(animation_AnimationTypeChanged);
						animation.Channels.ChannelAdded += new ChannelEventHandler(Channels_ChannelAdded);
						animation.Channels.ChannelRemoved += new ChannelEventHandler(Channels_ChannelRemoved);
						animation.Channels.ChannelMoved += new ChannelEventHandler(Channels_ChannelMoved);
						HookMonitor();
					}

					// With no slice to take ranges from, the value and time ranges go back to
					// -10..10 and 0..15.
					if (animation == null || animation.Slices.Count == 0)
					{
						this.Slice	= null;
						YRange		= new DisplayRange(-10,  10);
						TimeRange	= new DisplayRange(0, 15);
					}
					else
					{
						this.Slice	= animation.Slices[0];
					}
					VDesigner.NotifyEditors(this, EditorServiceType.Repaint, null);
					if (AnimationChanged != null)
						AnimationChanged(this, EventArgs.Empty);
				}
			}
		}


		public event EventHandler AnimationChanged;
		/// <summary>
		/// Clearing the property detaches every handler from the disposed animation.
		/// </summary>
		private void animation_Disposed(object sender, EventArgs e)
		{
			Animation	= null;
		}

		/// <summary>
		/// When the animation belongs to a scene, any change marks the scene as needing a save. The
		/// maximum time is recomputed before the repaint.
		/// </summary>
		private void animation_AnimationChanged(object sender, object parameter)
		{
			if (animation != null && animation.Site is Zalrafen.Kernel.Sys.VScene)
			{
				((Zalrafen.Kernel.Sys.VScene)animation.Site).NeedSave	= true;
			}
			RefreshMaxTime();
			Invalidate();
		}
		private void animation_InterfacedChannelsChanged(object sender, object parameter)
		{
			Invalidate();
		}

		/// <summary>
		/// Other editors are told to refresh first and then repaint, with the animation passed
		/// along.
		/// </summary>
		private void animation_AnimationTypeChanged(object sender, EventArgs e)
		{
			VDesigner.NotifyEditors(this, EditorServiceType.Refresh, sender);
			VDesigner.NotifyEditors(this, EditorServiceType.Repaint, sender);
		}

		/// <summary>
		/// Adding, removing and moving channels all discard the cached per-channel data, because it
		/// no longer matches the channel list.
		/// </summary>
		private void Channels_ChannelAdded(object sender, ChannelBase channel)
		{
			channelDTGroup.ClearAll();
			Invalidate();
		}

		private void Channels_ChannelRemoved(object sender, ChannelBase channel)
		{
			channelDTGroup.ClearAll();
			Invalidate();
		}

		private void Channels_ChannelMoved(object sender, ChannelBase channel)
		{
			channelDTGroup.ClearAll();
			Invalidate();
		}


		/// <summary>
		/// Assigning the same slice does nothing. A new slice gets the SliceChanged handler, and
		/// its stored view data restores the time and value ranges only where they are Valid;
		/// otherwise the current ranges stay. All cached item data and the key-frame selection are
		/// cleared because they refer to the old slice.
		/// </summary>
		public Slice Slice
		{
			get
			{
				return slice;
			}
			set
			{
				if (slice != value)
				{
					if (slice != null)
					{
						slice.SliceChanged -= new SliceEventHandler(slice_SliceChanged);
					}
					slice = value;
					if (slice != null)
					{
						slice.SliceChanged += new SliceEventHandler(slice_SliceChanged);
						sliceDT		= SliceDT.Get(slice);
						if (sliceDT.xRange.Valid)
							TimeRange	= sliceDT.xRange;
						if (sliceDT.yRange.Valid)
							YRange	= sliceDT.yRange;
					}
					else
					{
						sliceDT		= null;
					}
					treeNodeDTGroup.ClearAll();
					channelDTGroup.ClearAll();
					markerDTGroup.ClearAll();
					stateDTGroup.ClearAll();
					connectionDTGroup.ClearAll();
					keyFrameDTGroup.ClearAll();
					kfSelection.Clear();
					RefreshMaxTime();
					Invalidate();
					if (SliceChanged != null)
						SliceChanged(this, EventArgs.Empty);
				}
			}
		}
		public event EventHandler	SliceChanged;

		Slice	slice;
		SliceDT	sliceDT;

		/// <summary>
		/// Entering Logic saves the mode being left. Logic-to-Logic is rejected by the equality
		/// check, so prevViewMode never becomes Logic. Any mouse action in progress is dropped.
		/// </summary>
		public AnimEditViewMode ViewMode
		{
			get
			{
				return viewMode;
			}
			set
			{
				if (viewMode != value)
				{
					if (value == AnimEditViewMode.Logic)
						prevViewMode	= viewMode;
					viewMode	= value;

					treeNodeDTGroup.ClearAll();
					channelDTGroup.ClearAll();
					markerDTGroup.ClearAll();
					stateDTGroup.ClearAll();
					connectionDTGroup.ClearAll();
					keyFrameDTGroup.ClearAll();
					action	= null;

					UpdateAreas();
					Invalidate();

					if (ViewModeChanged != null)
						ViewModeChanged(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler	ViewModeChanged;

		AnimEditViewMode		prevViewMode	= AnimEditViewMode.Time;
		AnimEditViewMode		viewMode		= AnimEditViewMode.Time;

		/// <summary>
		/// Default pixel positions of the left and right splitters.
		/// </summary>
		int splitterLPos	= 400;
		int splitterRPos	= 100;
		bool showPropertyPane;

		/// <summary>
		/// With the property pane shown, room is kept for the right pane plus 2 pixels; otherwise
		/// the limit is the width minus 1. The minimum of 120 is applied last and wins. For
		/// example, at width 500 with splitterRPos 100, a value of 450 becomes 398; at width 100
		/// without the pane, any value becomes 120.
		/// </summary>
		public int SplitterLPos
		{
			get
			{
				return splitterLPos;
			}
			set
			{
				if (showPropertyPane)
				{
					if (value > ClientRectangle.Width - splitterRPos - 2)
						value = ClientRectangle.Width - splitterRPos - 2;
					// Called whenever the pane is shown, even when the position does not change.
					SelectState(selectedState, false, false);
				}
				else if (value > ClientRectangle.Width - 1)
					value = ClientRectangle.Width - 1;

				if (value < 120)
					value = 120;

				if (value != splitterLPos)
				{
					splitterLPos	= value;
					int	rPos		= splitterRPos;
					// Reassigns the right splitter so it is clamped again. Areas are recomputed
					// here only when that leaves its position unchanged.
					SplitterRPos	= rPos;
					if (rPos == splitterRPos)
					{
						UpdateAreas();
						Invalidate();
					}
				}
			}
		}

		KFSelection		kfSelection;

		/// <summary>
		/// The default range of 0..15 matches the reset used when there is no slice.
		/// </summary>
		DisplayRange	timeRange		= new DisplayRange(0, 15);
		AnimEditTimeDisplay	timeDisplay		= AnimEditTimeDisplay.Value;
		double		timeGrid	    	= 0.1;

		/// <summary>
		/// Current time-line position, kept at 0 or more by the monitor handler.
		/// </summary>
		double		timeLine;
		
		string		timeLineString	= "";
		bool		tooSmall;

		/// <summary>
		/// Scroll position of the logic view, saved and restored around printing.
		/// </summary>
		Point		logicPos			= new Point(0, 0);
		Point		logicMin;
		Point		logicMax;
		double		logicScale			= 1.0;
		AdjustableArrowCap arrowCap		= new AdjustableArrowCap(6,4);

		Pen			cpBorderPen			= new Pen(Color.FromArgb(0, 0, 0));
		Brush		cpBrush				= new SolidBrush(Color.FromArgb(255, 150, 30));
		Brush		cpBrushSel			= new SolidBrush(Color.FromArgb(255, 0, 0));
		/// <summary>
		/// Semi-transparent pens, 3 pixels wide.
		/// </summary>
		Pen			thickPen			= new Pen(Color.FromArgb(128, 255, 128, 0), (float) (1 * 3));
		Pen			thickPenNull		= new Pen(Color.FromArgb(128, 200, 200, 200), (float) (1 * 3));
		Pen			thickPenHL			= new Pen(Color.FromArgb(128, 0, 0, 0), (float) (1 * 3));
		Pen			thickPenGlued		= new Pen(Color.FromArgb(128, 64, 64, 255), (float)(1 * 3));
		Brush		cpBrushGlued		= new SolidBrush(Color.FromArgb(30, 150, 255));
		Brush		cpBrushSelGlued		= new SolidBrush(Color.FromArgb(0, 0, 255));
		/// <summary>
		/// Selected bars use alpha 128 and unselected ones use 64.
		/// </summary>
		Brush		timeBrush			= new SolidBrush(Color.FromArgb(128, 255, 128, 0));
		Brush		timeBrushUnselected	= new SolidBrush(Color.FromArgb(64, 255, 128, 0));
		Brush		timeBrushGlued		= new SolidBrush(Color.FromArgb(128, 64, 64, 255));
		Brush		timeBrushGluedUnselected= new SolidBrush(Color.FromArgb(64, 64, 64, 255));
		Brush		timeBrushSel		= new SolidBrush(Color.FromArgb(128, 255, 0, 0));

		Point		treePos				= new Point(2, 0);      // x/y
		double		timeRangePerPixel;

		double	timeGridStep;
		/// <summary>
		/// Starts at 1000 and is recomputed by RefreshMaxTime whenever the animation or slice
		/// changes.
		/// </summary>
		double		maxTime		= 1000;
		Rectangle	timeBar;
		bool		timeBarOver;

		Rectangle	paintTreeRect;
		Point		maxPos;

		Rectangle	treeBarRect;
		bool		treeBarOver;


		bool		paintDDArrow;
		Rectangle	ddArrowR;

		private LabelEdit logicStateNameEdit;
		BindToSourceHelper bindToSourceHelper;

		int	divSub	= 5;
		int	divMain	= 10;

		DisplayRange	yRange = new DisplayRange(-10, 10);

		AnimationEditControl.TreeNodeDT TreeHasFocus = null;
		/// <summary>
		/// Per-item display data, cleared together whenever the slice or view mode changes.
		/// </summary>
		TreeNodeDTGroup treeNodeDTGroup;
		ChannelDTGroup channelDTGroup;
		MarkerDTGroup markerDTGroup;
		StateDTGroup stateDTGroup;
		ConnectionDTGroup connectionDTGroup;
		KeyFrameDTGroup keyFrameDTGroup;
		
		ChannelTreeNode dragNodeOverNode;
		TreeNodeDD dragNodeOverNodeTop;

		// Areas
		Rectangle	splitterLArea;		// left splitter for tree area
		Rectangle	splitterRArea;		// right splitter for logic view
		Rectangle	arrowArea;

		Rectangle treeArea;
		Rectangle treeAreaWithBar;
		Rectangle diagramArea;

		Rectangle scaleArea;   // area to the right of the tree
		Rectangle statusArea;
		Rectangle sliceArea;
		Rectangle sliceNameArea;

		Rectangle propArea;
		Rectangle propTitleArea;

		Point[]	openPropsPoints;
		Point[]	closePropsPoints;
		bool	vBarVisible;

		Rectangle stateArea;

		MouseOver mouseOver				= MouseOver.None;
		MouseOverSlice mouseOverSlice	= MouseOverSlice.None;
		/// <summary>
		/// Current mouse interaction, set to null when the view mode changes.
		/// </summary>
		Action action;

		/// <summary>
		/// Ranges captured while a mouse action is in progress.
		/// </summary>
		DisplayRange	yRangeDuringMouseAction;
		DisplayRange	timeRangeDuringMouseAction;
		DisplayRange	selectionRangeDuringMouseAction;

		const int		FP30_H	= 216000;
		const int		FP30_M	= 3600;
		const int		FP30_S	= 60;

		const int		FP25_H	= 180000;
		const int		FP25_M	= 3000;
		const int		FP25_S	= 50;

		const double CONNECTION_DIST	= 24;

		/// <summary>
		/// Cached grid layout for the time and value axes.
		/// </summary>
		bool	validTimeGrid;
		double	timeGridFirst;
		int		timeGridFirstIndex;
		
		double	yRangePerPixel;

		bool	validYGrid;
		double		yGridFirst;
		int		yGridFirstIndex;
		double	yGridStep;

		double		yAlign;

		// Styles
		Color foreColorHL					= Zalrafen.Kernel.ZalrafenStyle.DefaultSelectedForeColor;
		const int ArrowSize					= 7;
		Color gridColorLight				= Color.FromArgb(202, 202, 202);
		Color gridColorDark					= Color.FromArgb(182, 182, 182);
		Color treeSelectedColor				= Color.FromArgb(60, 255, 128, 0);
		Color treePartialColor				= Color.FromArgb(60, 128, 255, 128);
		Color stateSelectedColor			= Color.FromArgb(255, 128, 0);

		/// <summary>
		/// Flag checked before the slice tabs are updated.
		/// </summary>
		bool	noUpdateSliceTabs;
	}
}
