/*
 * Runs a database command that returns no rows and exposes the count reported by the connection
 * host as RowsAffected. ExecuteInternal stores the count in a private field and always reports
 * success. ValidateComponent2 runs the base validation first; when newData2 is set, it clears the
 * flag and copies the stored count into the RowsAffected property. The extra serialized state is
 * only that property, written after the base data under its own version.
 */
namespace Zalrafen.Data
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Drawing.Design;
	using System.Runtime.Serialization;

	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.CModel.Design;
    using Zalrafen.Kernel.IO;

	[Category("Data")]
	[Serializable]
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
    [ClassIcon("Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design")]
    [VToolBoxItem("NonQuery", "NonQuery", "Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design", ParentItem=typeof(DBCommand), BaseItem=typeof(DBCommand))]
    
	public class DBNonQuery : DBCommand
	{
		protected VInt32 _RowsAffected;

		protected override BGroup InputGroups 
		{ 
			// The command also revalidates when the RenderInit, Transform or Scene groups change,
			// on top of whatever the base command reacts to.
			get { return base.InputGroups | BGroup.RenderInit | BGroup.Transform | BGroup.Scene; } 
		}
        
		[VBindable(VBindableSupport.Get)]
		[Category("Data")]
		public int RowsAffected
		{
			get { return _RowsAffected.Value; }
		}

		public DBNonQuery(VSite site, string name) : base(site, name)
		{
			// Define Properties/Plugs
			_RowsAffected = new VInt32(BGroup.Prepare, this, 0);

            _RowsAffected.Favored = true;
		}

		#region Persistence Code
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(this._RowsAffected);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			this._RowsAffected = (VInt32)deserializer.ReadObject();
		}
		#endregion

		/// <summary>
		/// Called whenever the component needs to synchronize its state
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			groups = base.ValidateComponent2(renderer, device, groups);

			// The count of a new run reaches RowsAffected here, never from a background run.
			if (this.newData2)
			{
				// The flag is cleared before publishing, so the same count is not pushed again on
				// the next validation.
				this.newData2 = false;
				_RowsAffected.SetValue(rowsAffected);
			}

			return groups;
		}

		/// <summary>
		/// Cancel is overridden with an empty body, so a cancel request does nothing in this class.
		/// </summary>
		protected override void Cancel(bool byEvent) { }

		/// <summary>
		/// Written by ExecuteInternal and read only by ValidateComponent2 once newData2 is set.
		/// </summary>
		int rowsAffected;

		protected override bool ExecuteInternal(System.Collections.IDictionary parameters)
		{
			// Any exception from ExecuteNonQuery leaves this method without updating the count.
			// Otherwise the method always returns true.
			rowsAffected = connHost.ExecuteNonQuery(this.dbCommand, parameters);

			return true;
		}

        /// <summary>
        /// Only input items may be added to this command.
        /// </summary>
        protected override CustomModelTypes _CanAdd
        {
            get { return CustomModelTypes.Input; }
        }
        
    }
}
