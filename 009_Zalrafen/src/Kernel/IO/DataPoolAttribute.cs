using System;

using MySql.Data.MySqlClient;
 
 
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// Assigns an item to a data pool. AllowMultiple is not set, so each target carries at most one
	/// of these attributes.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct)]    
	public sealed class DataPoolAttribute : Attribute
	{
		DataPool dataPool;
		DataPoolFlags flags;
		
		#region Properties

		/// <summary>
		/// Gets the data pool to which an item is assigned.
		/// </summary>		
		public DataPool DataPool {
			get { return this.dataPool; } 
		}
	

		/// <summary>
		/// Gets the flags applied to an item.
		/// </summary>		
		public DataPoolFlags Flags {
			get { return this.flags; } 
		}
	

		#endregion // Properties


		/// <summary>
		/// Creates a new <see cref="DataPoolAttribute"/>.
		/// </summary>
		public DataPoolAttribute(DataPool dataPool) {
			this.dataPool = dataPool;
			// Omitting the flags means DataPoolFlags.None.
			this.flags = DataPoolFlags.None;
		}

		/// <summary>
		/// Creates a new <see cref="DataPoolAttribute"/>.
		/// </summary>
		public DataPoolAttribute(DataPool dataPool, DataPoolFlags flags) {
			this.dataPool = dataPool;
			this.flags = flags;
		}
	}
}
