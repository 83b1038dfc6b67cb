using System;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Remoting4;
using Zalrafen.Remoting4.Templates;
using System.Drawing;
using Zalrafen.Remoting4.SceneModel;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// Contract for an animation model: its states and connections, playback and routing between
	/// states, and template-driven jump, play and scrub actions.
	/// </summary>
	public interface IAnimation : IDisposableEx
	{
		event System.EventHandler ConnectionsChanged;
		event EventHandler StatesModified;

		/// <summary>
		/// Tests if the specified animation state is a state or connection state
		/// of our animation model. For the animation model itself the result is
		/// automatically false, for sub-animation models it can be true if they
		/// are linked in.
		/// </summary>
		bool IsValidState(State state);

		/// <summary>
		/// Returns the current list of states
		/// </summary>
		State[] States { get; }

		/// <summary>
		/// Returns the current list of connections
		/// </summary>
		StateConnectionItem[] ConnectionItems { get; }

		/// <summary>
		/// Refreshes the specified state connection in the animation. This needs to
		/// be used after the path has been changed and the connection item needs
		/// to be updated. The function will lookup the given connecting states and
		/// reverse setting in the animation, and return the new state connection item
		/// </summary>
		StateConnectionItem RefreshConnection(StateConnection old, bool oldReverse, State s1, State s2);

		/// <summary>
		/// [obsolete] Returns wheteher animation is routing control (is optimized for it)
		/// </summary>
		bool IsRoutingControl { get; }

		/// <summary>
		/// Specifies wheteher animation is used for routing (AnimationType.Routing) or timeline (AnimationType.Timeline)
		/// </summary>
		AnimationType AnimationType { get; }

		/// <summary>
		/// The site (scene or project) that holds the animation.
		/// </summary>
		VSite Site { get; }

		IAnimationController Control { get; set; }
		void ApplyState(State state, bool animateTheJump);
		void Animate(ISlice slice, double time, AnimateMode mode, StateConnection scrubConnection);
		ISliceCollection Slices { get; }
		void InvalidateTargets();
		event DurationEventHandler EndTargeted;
		event EventHandler EndReached;
		event DurationEventHandler BeginTargeted;
		event EventHandler BeginReached;
		event EventHandler Presented;

		VProperty CloneChannel(VProperty p, IVComponent newTarget, out ChannelBase clone);
		VEvent CloneChannel(VEvent e, IVComponent newTarget, out ChannelBase clone);

		void JumpToState(State state);
		bool JumpToStateType(StateType stateType);
		bool Next();
		bool Prev();
		void Stop();
		void StartPlaying(StateConnection c, bool backward, double speed);
		void StartPlaying(ISlice slice, bool backward, double position, double speed);
		bool RouteTo(State state, RouteOption options);
		void JumpAction(int stateID, TemplateData data);
		void PlayAction(int connections, double duration, TemplateData data);
		void ScrubAction(int connection, double relativePosition, TemplateData data);

		HostStatus PlayActionStatus { get; }
		bool Playing { get; }

		AnimationModel AnimationModel { get; }

		void Set(string[] properties, object[] values, string[] methods, object[] args);

		string GroupPath { get; }

		void SetCmdBatch(AnimCmdBatch batch);
		void ProceedBatch();
	}

	/// <summary>
	/// SingleTarget marks this controller interface as binding to one target, which here is the
	/// animation in ControlledAnimation.
	/// </summary>
	[SingleTarget]
	public interface IAnimationController : IControllerInterface
	{
		IAnimation ControlledAnimation { get; set; }
		AnimationControllerType ControllerType { get; }
		void InvalidateModel();
	}

	public interface IGraphControl : IDisposableEx
	{
		GraphType GraphType { get; }
		void ValidateControllerProperty();
		IGraphController Control { get; set; }
		void Pause();
		void Scrub(float offset, bool withAudio);
		void Animate(float offset);
		float? Duration { get; }
		string DisplayName { get; }

		Zalrafen.Video.IWaveForm GetWaveForm();
	}

	public delegate void ValueChangeEventHandler(object sender, ValueChangeEventArgs e);

	/// <summary>
	/// Single-target controller, like IAnimationController, but for a graph control.
	/// </summary>
	[SingleTarget]
	public interface IGraphController : IControllerInterface
	{
		IGraphControl ControlledGraph { get; set; }
	}

	public delegate void SliceEventHandler(object sender, ISlice slice);
	public interface ISlice : IVSerializable
	{
		IAnimation Animation { get; }
		event EventHandler Disposed;
		event SliceEventHandler SliceChanged;
		event EventHandler NameChanged;
		string Name { get; }
		bool GetSliceBounds(out double minX, out double minY, out double maxX, out double maxY);
	}

	public interface ISliceCollection : System.Collections.IEnumerable
	{
		int Count { get; }
		ISlice this[int index] { get; }
		ISlice this[string name] { get; }
		bool Contains(ISlice slice);
		int IndexOf(string name);

		void CopyTo(Array array, int index);
	}

	public interface INameObject
	{
		string Name { get; set; }
		System.Drawing.Image Icon { get; }
		event EventHandler NameChanged;
		event EventHandler Disposed;
		event CheckNameSelectedHandler CheckNameSelected;
	}

	#region EnumInterfaces

	/// <summary>
	/// Undefined is zero, so a default-initialised status reads as Undefined rather than OnState.
	/// </summary>
	public enum SMStatus
	{
		Undefined = 0,
		OnState,
		Playing
	}

	internal enum SMDirection
	{
		None = 0,
		Forward,
		Backward
	}

	internal enum StateMachineCommand
	{
		None = 0,
		Next,
		Prev,
		Begin,
		End,
		Present
	}

	/// <summary>
	/// Backed by a byte, so every mode, including later additions, must stay within 0 to 255.
	/// </summary>
	public enum SplineInterpolationMode : byte
	{
		Const = 0x00,
		Linear = 0x01,
		Bezier = 0x02,
		/// <summary>
		/// Hidden from property browsers so users cannot pick it, although it keeps its own value
		/// of 0x03.
		/// </summary>
		[Browsable(false)]
		ConstGlued = 0x03,	// This one is not used as enum value but as interpolation mode
		Elastic = 0x04,
		Bounce = 0x05
	}

	public enum SplineHandleMode : byte
	{
		/// <summary>
		/// Both handles are used, and can be changed independently
		/// </summary>
		Full = 0x00,

		/// <summary>
		/// Both handles are disabled (lock values at 0).
		/// </summary>
		None = 0x01,

		/// <summary>
		/// Handles are used but position can not be chnaged independently. (This is used for linear splines.)
		/// </summary>
		Position = 0x02,

		/// <summary>
		/// Handles reflect each other but can have different lengtg (This is used for constant splines.)
		/// </summary>
		Direction = 0x03,
	}

	/// <summary>
	/// Bits 0 to 1 mark the first and last key frame and bits 2 to 3 the glue. Example: First |
	/// RightGlue = 0x09, and (0x09 &amp; GlueMask) = 0x08.
	/// </summary>
	[System.Flags]
	public enum KeyFrameFlags
	{
		// Bit 0..1 : First, Last Flags
		// Bit 2..3 : Left, Right Glue Flags

		None			= 0x00,
		First			= 0x01,
		Last			= 0x02,
		/// <summary>
		/// Single is 0x03 and covers both end bits, so a lone key frame is both first and last.
		/// </summary>
		Single			= First | Last,

		LeftGlue		= 0x04,
		RightGlue		= 0x08,
		SingleGlue		= LeftGlue | RightGlue,
		/// <summary>
		/// GlueMask equals SingleGlue (0x0C); AND with it to isolate the glue bits from the
		/// position bits.
		/// </summary>
		GlueMask		= SingleGlue,
	}

	/// <summary>
	/// Despite the Flags attribute, values 0 to 4 are an enumerated code inside the low four bits,
	/// not independent bits. Compare (value &amp; _MASK) with a member; do not use HasFlag.
	/// </summary>
	[System.Flags]
	public enum StateCondition
	{
		[GroupFlags( (int)_MASK, true, DisplayName = "Always" )]
		Always = 0x00,
		[GroupFlags((int)_MASK, true, DisplayName = "Never" )]
		Never = 0x01,
		[GroupFlags((int)_MASK, true, DisplayName = "Targeted" )]
		Targeted = 0x02,
		/// <summary>
		/// Idle (0x03) equals Never | Targeted bitwise, and Always is 0, so HasFlag(Always) is
		/// always true.
		/// </summary>
		[GroupFlags((int)_MASK, true, DisplayName = "Idle" )]
		Idle = 0x03,
		[GroupFlags((int)_MASK, true, DisplayName = "Targeted or Idle" )]
		TargetedOrIdle = 0x04,

		/// <summary>
		/// Hidden mask over the low four bits that holds the condition code; codes may go up to
		/// 0x0F.
		/// </summary>
		[Browsable(false)]
		_MASK = 0x0F,
	}

	[System.Flags]
	public enum StateConnectionType
	{
		Normal = 0x00,
		In = 0x01,
		Out = 0x02,
		/// <summary>
		/// InOut is In | Out (0x03); Normal is 0 and sets neither direction bit.
		/// </summary>
		InOut = 0x03
	}

	/// <summary>
	/// There is no zero member; pass (RouteOption)0 to request neither interrupting nor jumping.
	/// </summary>
	[System.Flags]
	public enum RouteOption
	{
		InterruptPlayingConnection = 0x01,
		JumpIfNoRouteFound = 0x02
	}

	public enum StateType
	{
		Normal				= 0x00,
		Begin				= 0x01,
		BeginDefault		= 0x02,
		End					= 0x03,
		EndDefault			= 0x04,
		PresentedDefault	= 0x05,
		Presented			= 0x06
	}

	/// <summary>
	/// -1, 0 and +1 follow the sign convention of a comparison. NoKeyFrames is +2, outside that
	/// range, so handle it before testing the sign.
	/// </summary>
	public enum KeyFramePositionTest
	{
		BeforeFirst = -1,
		BetweenFirstAndLast = 0,
		AfterLast = +1,
		NoKeyFrames = +2,
	}

	/// <summary>
	/// Same sign convention as KeyFramePositionTest, without the no-key-frames case.
	/// </summary>
	public enum KeyFrameIndexRelation
	{
		Before = -1,
		Exact = 0,
		After = +1,
	}

	public enum MainAnimationControl
	{
		None,
		AutoPlay,
		Internal,
		External,
		Template
	}

	[System.Flags]
	public enum RoutingDirection
	{
		None = 0x00,
		Forward = 0x01,
		Backward = 0x02,
		/// <summary>
		/// Both equals Forward | Backward.
		/// </summary>
		Both = 0x03,
	}

	[System.Flags]
	public enum StateData
	{
		None = 0x00,
		Included = 0x01
	}

	public delegate void StateValueChangedHandler(StateValueCollection stateValues, ChannelBase channel, object value);
	public delegate void StateValueLostHandler(StateValueCollection stateValues, ChannelBase channel);

	public delegate void KeyFrameValueHandler(KeyFrameBase kf, object value);

	#endregion

	#region Data Interfaces
	public interface IDataChannel
	{
		Animation Animation { get; }
		void TransferAttributes(object component, System.ComponentModel.PropertyDescriptor pd, VMethod m, VEvent e);
		DataItem CreateDataItem(State state);
		IAnimation SubAnimation { get; }

		bool CanResetValue();
		void ResetValue();
		bool SetCurrentAsDefault();
		bool GetCurrent( out object value );
	}

	public interface IDataAttributes
	{
		DataItem GetDataItem();
	}

	#endregion

	public interface IAnimationTimelineProcessor : IAnimation
	{
		double? GetDataPointRelative(int connection);
		void ApplyData(ITemplateDataElement dataElement);
		bool JumpAction(StateType stateType, ITemplateDataElement dataElement);
		bool JumpAction(int stateID, ITemplateDataElement dataElement);
		void PlayAction(int connections, double duration, ITemplateDataElement dataElement);
		void ScrubAction(int connection, double relativePosition, ITemplateDataElement dataElement, bool withAudio);
	}
}
