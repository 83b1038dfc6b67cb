/*
 * Runs a database command that yields a single value and exposes it as the float output Scalar.
 * ExecuteInternal converts the value returned by ExecuteScalar into a private field and always
 * reports success. ValidateComponent2 runs the base validation first; when newData2 is set, it
 * clears the flag and copies the stored value into Scalar. Only the Scalar property is serialized
 * beyond the base data, under its own version.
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
    [VToolBoxItem("Scalar", "Scalar", "Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DBCommand), BaseItem = typeof(DBCommand))]
    
	public class DBScalarQuery : DBCommand
	{
		protected VSingle _Scalar;

		protected override BGroup InputGroups
		{ 
			// Besides the base input groups, the query also revalidates on RenderInit, Transform
			// and Scene changes.
			get { return base.InputGroups | BGroup.RenderInit | BGroup.Transform | BGroup.Scene; }
		}

        [Category("Data")]
        [VBindable(VBindableSupport.Get)]
		public float Scalar
		{
			get { return _Scalar.Value; }
		}
        
		public DBScalarQuery(VSite site, string name) : base(site, name)
		{
			// Define Properties/Plugs
			_Scalar = new VSingle(BGroup.Prepare, this, 0f);
            
			_Scalar.Favored = true;
		}

		#region Persistence Code
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(this._Scalar);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			this._Scalar = (VSingle)deserializer.ReadObject();
		}
		#endregion

		/// <summary>
		/// Called whenever the component needs to synchronize its state
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			groups = base.ValidateComponent2(renderer, device, groups);

			// The value of a new run reaches Scalar here, never from a background run.
			if (this.newData2)
			{
				// The flag is cleared first, so the same result is not published again on the next
				// validation.
				this.newData2 = false;
				_Scalar.SetValue(result);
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
		float result;

		protected override bool ExecuteInternal(System.Collections.IDictionary parameters)
		{
			object work = connHost.ExecuteScalar(this.dbCommand, parameters);
			// A null result from ExecuteScalar is published as 0.
			if (work == null)
			{
				result = 0f;
				return true;
			}

			// A boxed float is unboxed directly. A direct (float) cast of another boxed type, such
			// as int, would throw.
			if (work is float)
			{
				result = (float)work;
				return true;
			}

			// Other values go through Convert.ChangeType, so an int 42 becomes 42f and a string
			// "3.5" is parsed with the current culture. An unconvertible value throws, and result
			// is not updated.
			result = (float)System.Convert.ChangeType(work, typeof(float));

			return true;
		}

        /// <summary>
        /// Only input items may be added to this query.
        /// </summary>
        protected override CustomModelTypes _CanAdd
        {
            get { return CustomModelTypes.Input; }
        }
    }
}
