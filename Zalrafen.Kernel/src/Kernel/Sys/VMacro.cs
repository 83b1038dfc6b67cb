/*
 * Records window input events as a macro, keeping the keyboard and mouse events that pass the
 * PlayoutCaptureEvents filter. Each event is stamped with the performance timer and the renderer's
 * round trip. The constructor registers the macro on the first module, and Stop clears it on all
 * modules and saves the captured duration. Recorded events serialize to a versioned stream and can
 * be fired back into any IWindowEventReceiver.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

using Zalrafen.Kernel.Animation;
using SlimDX.DirectInput;

using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Sys
{
	public class VMacro : IWindowEventReceiver
	{
		/// <summary>
		/// Set when the macro is constructed; RealCaptureStarted stays zero until StartRealCapture
		/// runs.
		/// </summary>
		public ulong Started;
		public ulong RealCaptureStarted;

		PlayoutCaptureEvents filter;

		VModule[] modules;
		ArrayList events = new ArrayList();

		/// <summary>
		/// Returns a snapshot array, so later recording does not change it.
		/// </summary>
		public object[] Events { get { return events.ToArray(); } }
		public int Count { get { return events.Count; } }

		public VMacro(VModule[] modules, PlayoutCaptureEvents filter)
		{
			if (modules == null) 
				throw new ArgumentNullException("modules");

			this.filter = filter;
			this.modules = modules;

			// Clock
			Started = PerformanceTimerHard.Now;

			// RenderPoint is cleared on every module, but only the first module gets this macro.
			for (int i = 0; i < modules.Length; i++)
			{
				this.modules[i].RenderPoint = null;
				if (i == 0)
					this.modules[i].Macro = this;
			}
		}

		public void StartRealCapture()
		{
			RealCaptureStarted = PerformanceTimerHard.Now;
		}

		double realtimeRecorded;
		
		public double CapturedTime
		{
			// Zero before StartRealCapture, and afterwards the elapsed time since that call.
			get { return RealCaptureStarted != 0 ? PerformanceTimerHard.GetElapsed (RealCaptureStarted) : 0; }
		}

		public void Stop()
		{
			for (int i = 0; i < modules.Length; i++)
				modules[i].Macro = null;

			// The duration is taken after all modules are detached.
			realtimeRecorded = CapturedTime;
		}




		public void OnWindowsEvent (VRenderer renderer, VDevice device, WindowEventType weType, object sender, EventArgs e)
		{
			// Key events need the WinKeys flag. Mouse, resize, enter and leave events need the
			// WinMouse flag. Other event types are dropped.
			switch (weType)
			{
				case WindowEventType.KeyDown:
				case WindowEventType.KeyUp:
					if ((filter & PlayoutCaptureEvents.WinKeys) != 0)
						events.Add(new WindowsEvent(renderer, device, weType, sender, e));
					break;

				case WindowEventType.MouseDown:
				case WindowEventType.MouseUp:
				case WindowEventType.MouseMove:
				case WindowEventType.MouseWheel:
				case WindowEventType.ResizeBegin:
				case WindowEventType.ResizeEnd:
				case WindowEventType.MouseEnter:
				case WindowEventType.MouseLeave:
					if ((filter & PlayoutCaptureEvents.WinMouse) != 0)
						events.Add(new WindowsEvent(renderer, device, weType, sender, e));
					break;
			}
		}

		
		public void OnDxMouseEvent(VRenderer renderer, VDevice device, DxMouseState mouseState)
		{
		}

		public void OnDxKeyEvent(VRenderer renderer, VDevice device, KeyboardState keyState)
		{

		}
		

		#region Event Serialization

		abstract class BaseEvent : IVSerializable, IBaseEvent
		{
			public bool fired;
			public ulong time;
			public uint RoundTrip;

			public BaseEvent (VRenderer renderer, VDevice device)
			{
				// Time and round trip are captured when the event is recorded.
				time = PerformanceTimerHard.Now;
				RoundTrip = renderer.RoundTrip;
			}

			public abstract void Fire (VRenderer renderer, IWindowEventReceiver wer);

			#region IVSerializable Members

			void IVSerializable.Serialize(ISerializer serializer, StreamingContext context) {	Serialize(serializer, context); }

			void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context) { Deserialize(deserializer, context); }

			/// <summary>
			/// Writes version, time and round trip. Deserialize reads the same fields in the same
			/// order, and subclasses call the base first so their data follows.
			/// </summary>
			protected virtual void Serialize (ISerializer serializer, StreamingContext context)
			{
				serializer.WriteVersion(1);
				serializer.Write(this.Time);
				serializer.Write(this.RoundTrip);
			}

			protected virtual void Deserialize (IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion(1);
				Time = deserializer.ReadUInt64();
				RoundTrip = deserializer.ReadUInt32();
			}
			
			#endregion


			#region IBaseEvent

			public bool Fired { get { return fired; } set { fired = value; } }
			public ulong Time { get { return time; } set { time = value; } }

			#endregion
		}


		class WindowsEvent : BaseEvent
		{
			public WindowEventType WindowEventType;
			public EventArgs EventArgs;

			public WindowsEvent (VRenderer renderer, VDevice device, WindowEventType weType, object sender, EventArgs e) : base (renderer, device)
			{
				this.WindowEventType = weType;
				this.EventArgs = e;
			}

			public override void Fire(VRenderer renderer, IWindowEventReceiver wer)
			{
				// Marks the event fired, then replays it with the renderer's current device and
				// this event as the sender.
				fired = true;
				wer.OnWindowsEvent(renderer, renderer.Device, WindowEventType, this, EventArgs);
			}

			protected override void Serialize(ISerializer serializer, StreamingContext context)
			{
				base.Serialize (serializer, context);
				serializer.WriteVersion(1);
				serializer.Write((int)WindowEventType);

				// A tag byte records the EventArgs kind: 0 for null, 255 for EventArgs.Empty, 1
				// for a mouse event with button, clicks, X, Y and delta, and 2 for a key event
				// with KeyData. Empty is checked by reference before the type tests, and any other
				// type throws.
				if (EventArgs == null)
				{
					serializer.Write((byte)0);
				}
				else if (EventArgs == System.EventArgs.Empty)
				{
					serializer.Write((byte)255);
				}
				else if (EventArgs is System.Windows.Forms.MouseEventArgs)
				{
					serializer.Write((byte)1);
					System.Windows.Forms.MouseEventArgs ma = (System.Windows.Forms.MouseEventArgs) EventArgs;
					serializer.Write((int)ma.Button);
					serializer.Write(ma.Clicks);
					serializer.Write(ma.X);
					serializer.Write(ma.Y);
					serializer.Write(ma.Delta);
				}
				else if (EventArgs is System.Windows.Forms.KeyEventArgs)
				{
					serializer.Write((byte)2);
					System.Windows.Forms.KeyEventArgs ka = (System.Windows.Forms.KeyEventArgs) EventArgs;
					serializer.Write((int)ka.KeyData);
				}
				else
				{
					throw new Exception(string.Format("unable to serialize {0}", EventArgs.GetType().Name));
				}
			}

			protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				base.Deserialize (deserializer, context);
				deserializer.ReadVersion(1);
				WindowEventType = (WindowEventType)deserializer.ReadInt32();

				// The tag decides what follows: five Int32 values for a mouse event, one for a key
				// event, and none for null or Empty.
				int et = deserializer.ReadByte();

				switch (et)
				{
					case 0: 
						EventArgs = null; 
						break;
						
					case 1:
						// The values are read in their written order, which matches the
						// MouseEventArgs constructor order of button, clicks, x, y and delta.
						EventArgs = new System.Windows.Forms.MouseEventArgs(
							(System.Windows.Forms.MouseButtons)deserializer.ReadInt32(),
							deserializer.ReadInt32(),
							deserializer.ReadInt32(),
							deserializer.ReadInt32(),
							deserializer.ReadInt32());
						break;
						
					case 2: 
						EventArgs = new System.Windows.Forms.KeyEventArgs((System.Windows.Forms.Keys)deserializer.ReadInt32());
						break;
						
					case 255: 
						EventArgs = System.EventArgs.Empty; 
						break;
				}
			}
		}
		
		#endregion
	}

	/// <summary> A recorded input event of a macro: when it happened and whether it has been replayed. </summary>
	public interface IBaseEvent
	{
		bool Fired { get; set; }
		ulong Time { get; set; }
	}
}
