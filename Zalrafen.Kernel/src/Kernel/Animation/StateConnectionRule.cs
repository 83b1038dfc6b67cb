/*
 * Base class for a rule attached to a state connection. It holds the owning connection and a flag
 * that selects IsRule1 or IsRule2. Subclasses override PerformRule, ApplyMethodToRule and Image,
 * whose base versions return 0, do nothing and return null. Serialization writes a version tag,
 * then the connection, then the flag, and Deserialize reads them back in that same order.
 */
namespace Zalrafen.Kernel.Animation
{
	using System;
	using System.Drawing;
	using System.Runtime.Serialization;
	using System.ComponentModel;
	using System.ComponentModel.Design;

	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.CModel;

	[JuicyObject(typeof(StateConnectionRule), "Animation", "State Connection Rules")]
	public class StateConnectionRule : IVSerializable, IDisposable
	{
		protected StateConnection connection = null;

		protected bool isRule2 = false;

		#region Basic Functions

		/// <summary>
		/// Forwards the notification to the owning connection, and does nothing while no connection
		/// is set.
		/// </summary>
		internal void OnAnimationChanged(object parameter)
		{
			if (connection != null)
				connection.OnAnimationChanged(parameter);
		}

		[Browsable(false)]
		public StateConnection Connection
		{
			get { return connection; }
		}
		[Browsable(false)]
		public bool IsRule1
		{
			// Always the negation of isRule2, so exactly one of IsRule1 and IsRule2 is true.
			get { return !isRule2; }
		}
		[Browsable(false)]
		public bool IsRule2
		{
			get { return isRule2; }
		}
		[Browsable(false)]
		virtual public Image Image
		{
			get { return null; }
		}

		public StateConnectionRule(StateConnection connection, bool isRule2)
		{
			this.connection = connection;
			this.isRule2 = isRule2;
		}

		#endregion

		#region Execute Rule

		/// <summary>
		/// The base rule returns 0 whatever the arguments, so derived rules must supply the real
		/// result.
		/// </summary>
		virtual internal int PerformRule(bool testOnly, StateMachine sm, VMethod method, object sender, System.EventArgs e)
		{
			return 0;
		}

		virtual public void ApplyMethodToRule(VAnimationMethod method)
		{
		}

		#endregion

		#region IVSerializable Members

		void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{ Serialize(serializer, context); }
		void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{ Deserialize(deserializer, context); }

		protected virtual void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(connection);
			serializer.Write(isRule2);
		}

		protected virtual void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			deserializer.ReadVersion(1);
			// A stored object that is not a StateConnection makes this cast throw
			// InvalidCastException, while a stored null passes through.
			connection = (StateConnection)deserializer.ReadObject();
			isRule2 = deserializer.ReadBoolean();
		}

		#endregion

		#region IDisposable Members

		~StateConnectionRule()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The base holds nothing to release. Overrides get true from Dispose() and false from the
		/// finalizer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}
		#endregion
	}
}
