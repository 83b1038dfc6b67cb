/*
 * Presents a method of a component as an external endpoint. The owner passed to the base
 * constructor is cast back to VMethod, and that method's Owner supplies both OwnerComponent and
 * Component.
 */
namespace Zalrafen.Kernel.CModel {
	using System;

	public class VExternalMethod : VExternal {

		public VMethod	Method { get {return (VMethod)owner;} }

		protected override IVComponent	OwnerComponent {get {return ((VMethod)owner).Owner;}}
		public override Zalrafen.Kernel.Remoting.VExternalType ExternalType { get { return Zalrafen.Kernel.Remoting.VExternalType.Method; } }

		public override string Title { get { return "Method"; } }
		public override string RealName { get { return Method.Name; } }
		/// <summary>
		/// Reported as input only and not pure data, with a null DataType, so this endpoint carries
		/// no data value.
		/// </summary>
		public override bool IsInput { get { return true; } }
		public override bool IsOutput { get { return false; } }
		public override bool IsPureData { get { return false; } }
		public override Type DataType { get { return null; } }

		public override IVComponent Component { get { return Method.Owner; } }

		public VExternalMethod (VMethod method) : base (method) {
		}
	}
}
