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
		DataPoolEx dataPool;
		DataPoolFlags flags;
		
		#region Properties

		/// <summary>
		/// Gets the data pool to which an item is assigned.
		/// </summary>		
		public DataPoolEx DataPool {
			get { return this.dataPool; } 
		}
	

		/// <summary>
		/// Gets the flags applied to an item.
		/// </summary>		
		public DataPoolFlags Flags {
			get { return this.flags; } 
		}
	

		/// <summary>
		/// All pools an item may come from, when it names several; else null.
		/// </summary>
		public DataPoolEx[] DataPools { get; private set; }

		/// <summary>
		/// File extensions (without dot) the item accepts in its pool; null for the pool's own.
		/// </summary>
		public string[] DataPoolExtensions { get; set; }

		#endregion // Properties


		/// <summary>
		/// Creates a new <see cref="DataPoolAttribute"/>.
		/// </summary>
		public DataPoolAttribute(DataPoolEx dataPool) {
			this.dataPool = dataPool;
			// Omitting the flags means DataPoolFlags.None.
			this.flags = DataPoolFlags.None;
		}

		/// <summary>
		/// Creates a new <see cref="DataPoolAttribute"/>.
		/// </summary>
		public DataPoolAttribute(DataPoolEx dataPool, DataPoolFlags flags) {
			this.dataPool = dataPool;
			this.flags = flags;
		}

		/// <summary>
		/// Creates a new <see cref="DataPoolAttribute"/> for several pools; the first is its
		/// <see cref="DataPool"/>.
		/// </summary>
		public DataPoolAttribute(DataPoolEx[] dataPools, DataPoolFlags flags) {
			this.DataPools = dataPools;
			this.dataPool = dataPools != null && dataPools.Length > 0 ? dataPools[0] : DataPoolEx.None;
			this.flags = flags;
		}
	}
}
