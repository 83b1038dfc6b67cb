/*
 * Defines the exception type for animation errors and the state machine that moves an Animation
 * between states along connections or through a slice played directly. The entry points
 * JumpToState, StartPlaying, StartAutoPlay and Stop rewrite a shared set of player fields: status,
 * current state, connection, direction, speed, start time and the immediate-slice bounds. Validate
 * then turns the time elapsed on Gfx.VRenderer.RendererUpTime into a slice position and calls
 * Animation.Animate, jumping to the target state once the end mark is reached. InvokeUnnamedMethod
 * maps commands onto default states or onto state and connection rules. Status changes all pass
 * through OnStateChanged, which notifies the animation only when the reported status or id differs
 * from the last one sent.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
	#region Exceptions
	/// <summary>
	/// Carries no data of its own; each constructor only forwards to Exception.
	/// </summary>
	public class AnimationException : Exception
	{
		public AnimationException ()
			: base () { }

		[System.ComponentModel.Localizable ( false )]
		public AnimationException ( string message )
			: base ( message ) { }

		public AnimationException ( string message , Exception inner )
			: base ( message , inner ) { }
	}
	#endregion
	#region State Machine
	/// <summary>
	/// the Animationsystem uses a Statemachine to switch between the States with their Animation-Values
	/// The user can access the Statemachine through SM-Methods of the Animation
	/// or through properties of the Animation
	/// </summary>
	internal class StateMachine : IO.IVSerializable
	{
		/// <summary>
		/// Offset that Validate uses to draw a frame just before an end mark, so a connection
		/// finished in a single step still gets a frame short of its end.
		/// </summary>
		static double Epsilon = 1e-10;

		#region Declarations
		/// <summary>
		/// Owning animation; it is the only field that Serialize writes.
		/// </summary>
		private Animation animation;

		//player
		internal SMStatus status;
		internal State currentState;
		internal StateConnection currentConnection;
		/// <summary>
		/// Position along the connection that playback is measured from: the starting mark's
		/// position, or the absolute start passed to StartPlaying.
		/// </summary>
		internal double currentConnectionStartPos;
		internal SMDirection currentDirection;
		internal State currentTarget;
		/// <summary>
		/// RendererUpTime when playback began; position = start ± elapsed * currentSpeed *
		/// GlobalSpeed / 100.
		/// </summary>
		internal double startTime;
		/// <summary>
		/// Holds the last computed position, not a time. StartPlaying sets it to the starting
		/// mark's position.
		/// </summary>
		internal double lastTime;
		internal double currentSpeed;
		/// <summary>
		/// Position at which ApplyData runs once during a connection; null when nothing is pending
		/// or it has already run.
		/// </summary>
		internal double? dataPoint;

		/// <summary>
		/// Bounds for playing a slice without a connection. A NaN end means a forward run has no
		/// upper bound.
		/// </summary>
		internal double immediateStartPosition;
		internal double immediateEndPosition;
		internal Slice immediateSlice;

		#endregion
		#region Properties
		public Animation Animation
		{
			get
			{
				return this.animation;
			}
		}
		#endregion
		/// <summary>
		/// Last status and id sent to the animation. Both start null, so the first real status is
		/// always reported.
		/// </summary>
		private SMStatus? _status = null;
		private int? _statusID = null;

		/// <summary>
		/// The id is the state's StateID when resting on a state, or the connection's ConnectionID
		/// while playing, negated when going backward; connection 3 played backward reports -3.
		/// Playing an immediate slice reports 0, and other statuses leave the id null, which is
		/// sent as 0.
		/// </summary>
		private void OnStateChanged ( )
		{
			int? statusID = null;

			if ( this.status == SMStatus.OnState )
				statusID = this.currentState != null ? this.currentState.StateID : 0;
			else if ( this.status == SMStatus.Playing )
			{
				statusID = this.currentConnection != null ? this.currentConnection.ConnectionID : 0;
				if ( this.currentDirection == SMDirection.Backward )
					statusID = -statusID;
			}

			// Lifted nullable comparison: null equals null, so repeated calls with the same values
			// send nothing.
			if ( this.status != _status || statusID != _statusID )
			{
				_status = this.status;
				this._statusID = statusID;
				if ( this.animation != null )
					this.animation.OnStateMachineStatusChanged ( this._status.GetValueOrDefault ( ) , this._statusID.GetValueOrDefault ( ) );
			}
		}

		#region Constructor
		/// <summary>
		/// Constructs a new instance
		/// </summary>
		public StateMachine ( Animation animation )
		{
			this.animation = animation;
		}
		#endregion
		#region Methods
		#region Serialization
		/// <summary>
		/// Only the animation is written. After Deserialize, the player fields keep their default
		/// values.
		/// </summary>
		public void Serialize ( Zalrafen.Kernel.IO.ISerializer serializer , System.Runtime.Serialization.StreamingContext context )
		{
			serializer.WriteVersion ( 1 );
			serializer.Write ( animation );
		}
		public void Deserialize ( Zalrafen.Kernel.IO.IDeserializer deserializer , System.Runtime.Serialization.StreamingContext context )
		{
			// Must match the version written by Serialize.
			deserializer.ReadVersion ( 1 );
			animation = ( Animation ) deserializer.ReadObject ( );
		}

		#endregion
		#region General
		/// <summary>
		/// The StateMachine jumps to undefined if the Time of Animation is invalidated
		/// </summary>
		private void SetUndefined ( )
		{
			this.status = SMStatus.Undefined;
			this.currentConnection = null;
			this.dataPoint = null;
			this.currentState = null;
			this.currentTarget = null;
			this.currentDirection = SMDirection.None;
			this.StopAutoPlay ( );
			this.OnStateChanged ( );
		}
		/// <summary>
		/// A machine resting on a state keeps that state. Any other status is reset to undefined.
		/// </summary>
		public void Disabled ( )
		{
			if ( this.status != SMStatus.OnState ) SetUndefined ( );
		}

		#endregion
		#region Statemachine
		#region AnimationInfluence
		

		/// <summary>
		/// Enables the StateMachine to change itself if a State is set
		/// </summary>
		/// <param name="state"></param>
		public void StateAppliedByAnimation ( State state )
		{
			if ( this.status == SMStatus.OnState && this.currentState == state ) return;
			this.JumpToState ( state , false );
		}

		/// <summary>
		/// The player
		/// </summary>
		/// <returns></returns>
		public bool Validate ( Gfx.VRenderer renderer , Gfx.VDevice device )
		{
			if ( this.status == SMStatus.Playing )
			{
				if ( this.currentConnection != null )
				{
					double time = Gfx.VRenderer.RendererUpTime;
					switch ( this.currentDirection )
					{
						case SMDirection.Forward:

							{
								var start = this.currentConnectionStartPos;
								var end = this.currentConnection.Mark2.Position;
								// Example: start 2, elapsed 3, currentSpeed 10, GlobalSpeed 100
								// gives p = 2 + 3*10*100/100 = 32.
								var p = start + ( time - this.startTime ) * this.currentSpeed * this.animation.GlobalSpeed / 100.0;
								if ( p < end )
								{
									// ApplyData runs once, on the first frame where p crosses the
									// data point.
									if ( this.dataPoint != null && p >= this.dataPoint.Value )
									{
										this.animation.ApplyData ( );
										this.dataPoint = null;
									}
									this.animation.Animate ( this.currentConnection.Slice , p , AnimateMode.Play , null );
								}
								else
								{
									// When the end is reached, a pending data point is applied
									// even if no frame crossed it, so it is never skipped.
									if ( this.dataPoint != null )
									{
										this.animation.ApplyData ( );
										this.dataPoint = null;
									}
									// True only when no frame has been drawn since starting at the
									// mark. An absolute start that differs from the mark skips
									// this extra frame.
									if ( this.lastTime == start )
										this.animation.Animate ( this.currentConnection.Slice , end - Epsilon , AnimateMode.Play , null );
									this.animation.Animate ( this.currentConnection.Slice , end , AnimateMode.Play , null );

									// JumpToState clears currentConnection, so the connection is
									// kept here and reported only after the target state has been
									// applied.
									var c = this.currentConnection;
									this.JumpToState ( this.currentConnection.Mark2.State , true );
									this.animation.OnConnectionDone ( c );
								}
								this.lastTime = p;
							}
							break;
						case SMDirection.Backward:
							{
								var end = this.currentConnection.Mark1.Position;
								var start = this.currentConnectionStartPos;
								// Mirror of the forward case: the position decreases toward Mark1.
								var p = start - ( time - this.startTime ) * this.currentSpeed * this.animation.GlobalSpeed / 100.0;
								if ( p > end )
								{
									if ( this.dataPoint != null && p <= this.dataPoint.Value )
									{
										this.animation.ApplyData ( );
										this.dataPoint = null;
									}
									this.animation.Animate ( this.currentConnection.Slice , p , AnimateMode.Play , null );
									if ( this.lastTime == start )
										this.animation.Animate ( this.currentConnection.Slice , start - Epsilon , AnimateMode.Play , null );
								}
								else
								{
									if ( this.dataPoint != null )
									{
										this.animation.ApplyData ( );
										this.dataPoint = null;
									}
									this.animation.Animate ( this.currentConnection.Slice , end , AnimateMode.Play , null );
									var c = this.currentConnection;
									this.JumpToState ( this.currentConnection.Mark1.State , true );
									this.animation.OnConnectionDone ( c );
								}
								this.lastTime = p;
							}
							break;
						default:
							break;
					}

					return true;
				}
				else if ( this.immediateSlice != null )
				{
					// When looping or swinging restarts autoplay, the loop recomputes the position
					// in the same call from the new start time and bounds.
					bool repeat;
					do
					{
						repeat = false;
						switch ( this.currentDirection )
						{
							case SMDirection.Forward:
								{
									var start = this.immediateStartPosition;
									var p = start + ( Gfx.VRenderer.RendererUpTime - this.startTime ) * this.currentSpeed * this.animation.GlobalSpeed / 100.0;
									// StartPlaying with a slice going forward sets a NaN end,
									// which makes this run unbounded.
									var end = double.IsNaN ( this.immediateEndPosition ) ? double.MaxValue : this.immediateEndPosition;
									if ( p > end )
									{
										// && binds tighter than ||, so a swinging animation first
										// tries to reverse. Otherwise a looped animation restarts
										// forward from the first bound.
										if ( this.animation.Swing && StartAutoPlay ( true ) || this.animation.Looped && StartAutoPlay ( false ) )
										{
											repeat = true;
											break;
										}
										this.animation.Animate ( this.immediateSlice , end , AnimateMode.Play , null );
										this.Stop ( );
									}
									else
										this.animation.Animate ( this.immediateSlice , p , AnimateMode.Play , null );
								}
								break;
							case SMDirection.Backward:
								{
									var start = this.immediateStartPosition;
									var p = start - ( Gfx.VRenderer.RendererUpTime - this.startTime ) * this.currentSpeed * this.animation.GlobalSpeed / 100.0;
									// A NaN end falls back to 0, the same lower bound that
									// StartPlaying sets for backward runs.
									var end = double.IsNaN ( this.immediateEndPosition ) ? 0.0 : this.immediateEndPosition;
									if ( p < end )
									{
										// Backward playback only loops by restarting forward. It
										// does not swing.
										if ( this.animation.Looped && StartAutoPlay ( false ) )
										{
											repeat = true;
											break;
										}
										else
										{
											this.animation.Animate ( this.immediateSlice , end , AnimateMode.Play , null );
											this.Stop ( );
										}
									}
									else
										this.animation.Animate ( this.immediateSlice , p , AnimateMode.Play , null );
									break;
								}
						}
					} while ( repeat );
					return true;
				}
			}
			return false;
		}
		#endregion
		/// <summary>
		/// Returns false for any method that is not a VAnimationMethod. Begin, End and Present jump
		/// to their default state when it exists; otherwise they fall through to the rules. State
		/// rules are tried before connection rules, and the first positive result wins. From the
		/// undefined status, Next or Prev first jumps to the begin or end default state and then
		/// retries the connection rules. That jump remains even if no rule fires afterwards.
		/// </summary>
		public bool InvokeUnnamedMethod ( VMethod method , object sender , EventArgs e )
		{
			var umethod = method as VAnimationMethod;
			if ( umethod == null ) return false;

			switch ( umethod.smCommand )
			{
				case StateMachineCommand.Begin:
					if ( JumpToStateType ( StateType.BeginDefault ) )
						return true;
					break;
				case StateMachineCommand.End:
					if ( JumpToStateType ( StateType.EndDefault ) )
						return true;
					break;
				case StateMachineCommand.Present:
					if ( JumpToStateType ( StateType.PresentedDefault ) )
						return true;
					break;
			}
			return
				TestStateRules ( false , method , sender , e ) > 0
				|| TestConnectionRules ( false , method , sender , e ) > 0
				|| ( ( this.status == SMStatus.Undefined ) && ( umethod.smCommand == StateMachineCommand.Next ) && ( JumpToStateType ( StateType.BeginDefault ) )
				&& ( TestConnectionRules ( false , method , sender , e ) > 0 ) )
				|| ( ( this.status == SMStatus.Undefined ) && ( umethod.smCommand == StateMachineCommand.Prev ) && ( JumpToStateType ( StateType.EndDefault ) )
				&& ( TestConnectionRules ( false , method , sender , e ) > 0 ) );
		}

		#region SmMethodes

		/// <summary>
		/// Looks the state up by type. If it is absent, the method returns false and nothing
		/// changes.
		/// </summary>
		internal bool JumpToStateType ( StateType stateType )
		{
			var s = this.animation.Logic.States[ stateType ];
			if ( s == null )
				return false;

			this.JumpToState ( s , true );
			return true;
		}
		/// <summary>
		/// With testOnly false, returns the first positive rule result and stops. Otherwise it
		/// returns the sum of all results, which can be zero or negative. TestConnectionRules works
		/// the same way over connections.
		/// </summary>
		private int TestStateRules ( bool testOnly , VMethod method , object sender , EventArgs e )
		{
			int sum = 0;
			foreach ( State s in this.animation.Logic.States )
			{
				int result = s.PerformRule ( testOnly , this , method , sender , e );
				if ( result > 0 && !testOnly )
					return result;
				sum += result;
			}
			return sum;
		}
		private int TestConnectionRules ( bool testOnly , VMethod method , object sender , EventArgs e )
		{
			int sum = 0;
			foreach ( StateConnection c in this.animation.Logic.Connections )
			{
				int result = c.PerformRule ( testOnly , this , method , sender , e );
				if ( result > 0 && !testOnly )
					return result;
				sum += result;
			}
			return sum;
		}

		/// <summary>
		/// Stops the animation
		/// </summary>
		public void Stop ( )
		{
			this.status = SMStatus.Undefined;
			this.currentConnection = null;
			this.dataPoint = null;
			this.currentState = null;
			this.currentTarget = null;
			this.currentDirection = SMDirection.None;
			this.currentSpeed = 0;
			this.StopAutoPlay ( );
			OnStateChanged ( );
		}

		/// <summary>
		/// Jumps to the State, and if asked animates the Jump to this specific State
		/// </summary>
		/// <param name="state">Is the State to Jump to</param>
		/// <param name="animateTheJump">Defines if animate the Jump to this specific State</param>
		public void JumpToState ( State state , bool animateTheJump )
		{
			this.status = SMStatus.OnState;
			this.currentConnection = null;
			this.dataPoint = null;
			this.currentState = state;
			this.currentTarget = null;
			this.currentDirection = SMDirection.None;
			this.currentSpeed = 0;
			this.StopAutoPlay ( );
			this.animation.ApplyState ( state , animateTheJump );

			if ( animateTheJump )
			{
				switch ( this.currentState.StateType )
				{
					case StateType.Begin:
					case StateType.BeginDefault:
						this.animation.OnBeginReached ( );
						break;
					case StateType.End:
					case StateType.EndDefault:
						this.animation.OnEndReached ( );
						break;
					case StateType.PresentedDefault:
					case StateType.Presented:
						this.animation.OnPresented ( );
						break;
				}
			}
			OnStateChanged ( );
		}

		#region Player
		/// <summary>
		/// Plays a slice from a position in the given direction
		/// </summary>
		/// <param name="slice">Defines the slice to play</param>
		/// <param name="direction">Defines the Direction of animation</param>
		/// <param name="position">Defines the start position</param>
		/// <param name="speed">Defines the Speed of animation</param>
		public void StartPlaying ( ISlice slice , SMDirection direction , double position , double speed )
		{
			switch ( direction )
			{
				case SMDirection.Forward:
					this.startTime = Gfx.VRenderer.RendererUpTime;
					this.status = SMStatus.Playing;
					this.currentConnection = null;
					this.dataPoint = null;
					this.currentState = null;
					this.currentTarget = null;
					this.currentDirection = SMDirection.Forward;
					this.currentSpeed = speed;

					this.immediateStartPosition = position;
					this.immediateEndPosition = double.NaN;
					this.immediateSlice = ( Slice ) slice;
					break;
				case SMDirection.Backward:
					this.startTime = Gfx.VRenderer.RendererUpTime;
					this.status = SMStatus.Playing;
					this.currentConnection = null;
					this.dataPoint = null;
					this.currentState = null;
					this.currentTarget = null;
					this.currentDirection = SMDirection.Backward;
					this.currentSpeed = speed;
					this.immediateStartPosition = position;
					this.immediateEndPosition = 0.0;
					this.immediateSlice = ( Slice ) slice;
					break;
			}
			this.OnStateChanged ( );
		}

		/// <summary>
		/// Starts to play a certain connection with a specific speed and in a specific direction.
		/// </summary>
		/// <param name="c">Defines the Connection to animate</param>
		/// <param name="direction">Defines the animation Direction</param>
		/// <param name="speed">Defines the animation Speed</param>
		public void StartPlaying ( StateConnection c , SMDirection direction , double speed , double? dataPoint, double? absStartPosition = null )
		{
			bool success = false;
			switch ( direction )
			{
				case SMDirection.Forward:

					if ( absStartPosition != null )
					{
						this.animation.Animate ( c , SMDirection.Forward , absStartPosition.Value , AnimateMode.Play );
						this.currentConnectionStartPos = absStartPosition.Value;
					}
					else
					{
						this.animation.ApplyState ( c.Mark1.State , true );
						this.animation.Animate ( c , SMDirection.Forward , c.Mark1.Position , AnimateMode.Play );
						this.currentConnectionStartPos = c.Mark1.Position;
					}

					this.startTime = Gfx.VRenderer.RendererUpTime;
					this.status = SMStatus.Playing;
					this.currentConnection = c;
					this.dataPoint = dataPoint;
					this.currentState = null;
					this.currentTarget = c.Mark2.State;
					this.currentDirection = SMDirection.Forward;
					this.currentSpeed = speed;
					this.StopAutoPlay ( );
					this.lastTime = currentConnection.Mark1.Position;
					success = true;
					break;
				case SMDirection.Backward:

					if ( absStartPosition != null )
					{
						this.animation.Animate ( c , SMDirection.Backward , absStartPosition.Value , AnimateMode.Play );
						this.currentConnectionStartPos = absStartPosition.Value;
					}
					else
					{
						this.animation.ApplyState ( c.Mark2.State , true );
						this.animation.Animate ( c , SMDirection.Backward , c.Mark2.Position , AnimateMode.Play );
						this.currentConnectionStartPos = c.Mark2.Position;
					}

					this.startTime = Gfx.VRenderer.RendererUpTime;
					this.status = SMStatus.Playing;
					this.currentConnection = c;
					this.dataPoint = dataPoint;
					this.currentState = null;
					this.currentTarget = c.Mark1.State;
					this.currentDirection = SMDirection.Backward;
					this.currentSpeed = speed;
					this.StopAutoPlay ( );
					this.lastTime = currentConnection.Mark2.Position;
					success = true;
					break;
			}
			this.OnStateChanged ( );

			if ( success )
			{
				// Real time to traverse the connection. Example: Duration 50, speed 10,
				// GlobalSpeed 100 gives 50 / 10 = 5. It is NaN when speed is 0.
				var duration = this.currentSpeed != 0 ? c.Duration / ( this.currentSpeed * this.animation.GlobalSpeed / 100.0 ) : double.NaN;

				// The target mark's state must be non-null. Presented targets raise no targeted
				// event here.
				switch ( this.currentTarget.StateType )
				{
					case StateType.Begin:
					case StateType.BeginDefault:
						this.animation.OnBeginTargeted ( duration );
						break;
					case StateType.End:
					case StateType.EndDefault:
						this.animation.OnEndTargeted ( duration );
						break;
				}
			}
		}
		/// <summary>
		/// Starts the AutoPlay of the animations Main-Slice within the bounds of that slice.
		/// Can only be executed if animation.IsMainAnimation == true and
		/// animation.MainAnimationControl == MainAnimationControl.AutoPlay
		/// </summary>
		/// <param name="reverse">play backward from the last to the first bound</param>
		public bool StartAutoPlay ( bool reverse )
		{
			if ( this.animation.IsMainAnimation && this.animation.MainAnimationControl == MainAnimationControl.AutoPlay && animation.Slices.Count > 0 )
			{
				var s = animation.Slices[ 0 ];

				double f, l;
				double second;
				double fourth;

				if ( s.GetSliceBounds ( out f , out second , out l , out fourth ) )
				{
					if ( f >= 0.0 && l >= f )
					{
						if ( reverse )
						{
							this.startTime = Gfx.VRenderer.RendererUpTime;
							this.status = SMStatus.Playing;
							this.currentConnection = null;
							this.dataPoint = null;
							this.currentState = null;
							this.currentTarget = null;
							this.currentDirection = SMDirection.Backward;
							this.currentSpeed = 10;
							this.immediateSlice = s;
							this.immediateStartPosition = l;
							this.immediateEndPosition = f;

							this.OnStateChanged ( );
							return true;
						}
						this.startTime = Gfx.VRenderer.RendererUpTime;
						this.status = SMStatus.Playing;
						this.currentConnection = null;
						this.dataPoint = null;
						this.currentState = null;
						this.currentTarget = null;
						this.currentDirection = SMDirection.Forward;
						this.currentSpeed = 10;
						this.immediateSlice = s;
						this.immediateStartPosition = f;
						this.immediateEndPosition = l;

						this.OnStateChanged ( );
						return true;
					}
				}
			}
			// On failure, only the immediate-slice fields are cleared. Status and connection
			// fields keep their values.
			StopAutoPlay ( );
			this.OnStateChanged ( );
			return false;
		}

		/// <summary>
		/// Clears just the immediate-slice bounds, so Validate's slice branch finds no slice.
		/// Status and connection fields are left alone.
		/// </summary>
		public void StopAutoPlay ( )
		{
			this.immediateStartPosition = 0;
			this.immediateEndPosition = 0;
			this.immediateSlice = null;

			this.OnStateChanged ( );
		}
		#endregion
		#endregion
		#endregion
		#endregion
	}
	#endregion
}
