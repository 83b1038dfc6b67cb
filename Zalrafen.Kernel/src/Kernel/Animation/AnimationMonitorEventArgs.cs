/*
 * Carries one animation monitor notification: a jump to a State, a step along a StateConnection
 * (taking its Slice), a time on a Slice, or the shared Refresh instance.
 */
using System;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Animation {
	public class AnimationMonitorEventArgs : EventArgs {
		State state;
		StateConnection connection;
		Slice slice;
		double time;
		AnimateMode mode;

		/// <summary>
		/// Refresh is marked by a mode of -1, and any negative mode counts as a refresh.
		/// </summary>
		public bool IsRefresh { get { return (int)this.mode<0; } }
		public State State { get { return this.state; } }
		public StateConnection Connection { get { return this.connection; } }
		public Slice Slice { get { return this.slice; } }
		public double Time { get { return this.time; } }
		public AnimateMode Mode { get { return this.mode; } }

		AnimationMonitorEventArgs() { }
		public AnimationMonitorEventArgs(State state) { mode = AnimateMode.Jump; this.state = state; }
		public AnimationMonitorEventArgs(AnimateMode mode, StateConnection connection, double time) { this.mode = mode; this.connection = connection; this.slice = connection.Slice; this.time = time; }
		public AnimationMonitorEventArgs(AnimateMode mode, Slice slice, double time) { this.mode = mode; this.slice = slice; this.time = time; }

		/// <summary>
		/// A single shared instance built through the private constructor, so its state, slice and
		/// connection stay null and its time stays 0.
		/// </summary>
		public static AnimationMonitorEventArgs Refresh = new AnimationMonitorEventArgs() { mode=(AnimateMode)(-1) };

		public override string ToString() {
			return string.Format("{0} at {1} state={2} slice={3} connection={4}", this.mode, this.time, this.state, this.slice, this.connection);
		}
	}
}
