using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	/// <summary>
	/// Base class for elements of our profile.  This class implements Clone and adds a 
	/// notification mechanism to tell you if something has been changed.
	/// </summary>
    public class VProfileItem : IProfileItem, ICloneable, IVSerializable, IDeserializationCallback
	{
		// Bind non-public instance constructors.
		// Make sure that we never use the default ctor for copying.
		private const BindingFlags cloningBind = BindingFlags.Instance | BindingFlags.NonPublic;

		/// <summary>
		/// New items start as modified; copies and clones take over the flag of the source item.
		/// </summary>
		private bool isModified;

		/// <summary>
		/// Initializes a new instance of the <see cref="VProfileItem"/>.
		/// </summary>
		protected VProfileItem()
		{
			this.isModified = true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VProfileItem"/> class.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <param name="clone">if set to <c>true</c> [clone].</param>
		protected VProfileItem(VProfileItem item, bool clone)
		{
			this.isModified = item.isModified;
		}

		/// <summary>
		/// The default implementation just creates a new instance through the copy constructor.
		/// You can override it and do anything you like, though.
		/// </summary>
		/// <returns>
		/// A copy of the item.
		/// </returns>
		object IProfileItem.Copy()
		{
			// Calls the (item, false) constructor, which must be non-public on each derived type,
			// or the call throws MissingMethodException.
			return Activator.CreateInstance(GetType(), VProfileItem.cloningBind, null, new object[] { this, false }, null);
		}

		/// <summary>
		/// True if something in the profile has been changed.
		/// </summary>
		[Browsable(false)]
		public bool IsModified
		{
			get { return this.isModified; }
		}

		/// <summary>
		/// Event which is raised if the item is modified.
		/// </summary>
		/// <remarks>
		/// Will not be raised anymore once the item has been modified.
		/// This means that the IsModified can only be reset (attempted)
		/// </remarks>
		public event EventHandler Modified;

		/// <summary>
		/// Sets the IsModified property to false.
		/// </summary>
		public void ResetIsModified()
		{
			this.isModified = false;
		}

		/// <summary>
		/// Raises the Modified event.
		/// </summary>
		protected virtual void OnModified()
		{
			// Modified fires only on the change from unmodified to modified; later changes are
			// silent until ResetIsModified is called.
			if (!this.isModified)
			{
				this.isModified = true;
				if (this.Modified != null) this.Modified(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Prints the specified writer.
		/// </summary>
		/// <param name="writer">The writer to output to.</param>
		public virtual void Print(TextWriter writer)
		{
			Print(writer, 0);
		}

		/// <summary>
		/// Prints the specified writer.
		/// </summary>
		/// <param name="writer">The writer to output to.</param>
		/// <param name="indent">The indention.</param>
		public virtual void Print(TextWriter writer, int indent)
		{
		}

		#region ICloneable Members

		/// <summary>
		/// Clones the profile item.
		/// </summary>
		/// <returns></returns>
		object ICloneable.Clone()
		{
			// Same as Copy but passes clone = true; derived constructors choose what that means,
			// e.g. HardwareSet deep-clones its entries either way.
			return Activator.CreateInstance(GetType(), VProfileItem.cloningBind, null, new object[] { this, true }, null);
		}
		#endregion

		#region IKernelSerializable Members
		void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			Serialize(serializer, context);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			Deserialize(deserializer, context);
		}
		#endregion

		/// <summary>
		/// To be overridden by derived classes to serialize items.
		/// </summary>
		/// <param name="serializer">The serializer.</param>
		/// <param name="context">The context.</param>
		protected virtual void Serialize(ISerializer serializer, StreamingContext context)
		{
		}

		/// <summary>
		/// To be overridden by derived classes to deserialize items.
		/// </summary>
		/// <param name="deserializer">The deserializer.</param>
		/// <param name="context">The context.</param>
		protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
		}

		#region IDeserializationCallback Members

		void IDeserializationCallback.OnDeserialization(object sender)
		{
			OnDeserialization(sender);
		}

		/// <summary>
		/// To be overridden by derived classes 
		/// </summary>
		/// <param name="sender">The sender.</param>
		protected virtual void OnDeserialization(object sender)
		{
		}
		#endregion
	}
}
