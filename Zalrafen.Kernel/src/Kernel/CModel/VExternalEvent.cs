/*
 * Wraps a VEvent as an external of the scene interface. It reports the event as an output that
 * carries no data and takes its real name from the event. Both Component and OwnerComponent answer
 * with the event's owner.
 */
namespace Zalrafen.Kernel.CModel {
	using System;

	/// <summary>
	/// Exposes an event: output only, carrying no data.
	/// </summary>
	public class VExternalEvent : VExternal {

		public VEvent Event { get { return (VEvent)owner; } }

		protected override IVComponent OwnerComponent { get { return Event.Owner; } }
		public override Zalrafen.Kernel.Remoting.VExternalType ExternalType { get { return Zalrafen.Kernel.Remoting.VExternalType.Event; } }

		public override string Title { get { return "Event"; } }
		public override string RealName { get { return Event.Name; } }
		public override bool IsInput { get { return false; } }
		public override bool IsOutput { get { return true; } }
		public override bool IsPureData { get { return false; } }
		public override Type DataType { get { return null; } }

		public override IVComponent Component { get { return Event.Owner; } }

		/// <summary>
		/// The event is stored as the base owner, which the Event property casts back.
		/// </summary>
		public VExternalEvent (VEvent evnt) : base (evnt) {
		}
	}
}
