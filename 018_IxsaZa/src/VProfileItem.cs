/*
 * Base for profile items: it tracks a modified flag and gives copy, clone, serialization and
 * debug-print hooks for derived types to fill in. Copy and Clone both build the runtime type
 * through its (VProfileItem, bool) constructor and differ only in the flag they pass.
 */
namespace IxsaZa
{
	using System;
	using System.Reflection;
	using System.IO;
	using System.ComponentModel;
	using System.Runtime.Serialization;

	using Zalrafen.Kernel.IO;


	public class VProfileItem : IProfileItem, ICloneable, IVSerializable, IDeserializationCallback
	{
		#region Events

		private bool						isModified;
	
		/// <summary>
		/// New items start out modified.
		/// </summary>
		protected VProfileItem()
		{
			isModified = true;
		}

		/// <summary>
		/// Copies only the flag. Every derived type needs a constructor with this signature,
		/// because Copy and Clone find it by reflection, including non-public ones.
		/// </summary>
		protected VProfileItem(VProfileItem item, bool clone)
		{
			isModified = item.isModified;
		}


		/// <summary>
		/// Passes false as the clone flag; Clone passes true.
		/// </summary>
		object IProfileItem.Copy()
		{
			return Activator.CreateInstance(
				this.GetType(),
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
				null,
				new Object[] { this, false },
				null);
		}


		#endregion





		#region IsModified

		[Browsable(false)]
			public bool IsModified
		{
			get { return isModified; }
		}

		#region Event Modified

		public event EventHandler			Modified;

		public void ResetIsModified()
		{
			isModified		= false;
		}

		/// <summary>
		/// Raises Modified only on the change from unmodified to modified, so repeated changes fire
		/// once until ResetIsModified is called.
		/// </summary>
		protected virtual void OnModified()
		{
			if (!isModified)
			{
				isModified		= true;
                
				if (Modified != null)
					Modified(this, EventArgs.Empty);
			}
		}

		#endregion

		#endregion

		#region Debug Print

		public virtual void Print(TextWriter writer)
		{
			Print(writer, 0);
		}


		public virtual void Print(TextWriter writer, int indent)
		{
		}


		#endregion

		#region ICloneable Members

		object ICloneable.Clone()
		{
			return Activator.CreateInstance(
				this.GetType(),
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
				null,
				new Object[] { this, true },
				null);
		}

		#endregion

		#region IVSerializable Members

		/// <summary>
		/// These explicit members forward to the protected virtuals, which do nothing in this
		/// class.
		/// </summary>
		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			Serialize(serializer, context);
		}

        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context )
		{
			Deserialize(deserializer, context);
		}

		protected virtual void Serialize(ISerializer serializer, StreamingContext context)
		{
		}

		protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
		}

		#endregion


		void IDeserializationCallback.OnDeserialization(object sender)
		{
			OnDeserialization(sender);
		}

		protected virtual void OnDeserialization(object sender)
		{
		}
	}
}
