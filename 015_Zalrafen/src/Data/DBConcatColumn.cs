/*
 * Joins the values of one column across all rows of a data set into a single string and publishes
 * it as the read-only Concatenated output. The data set, column name and separator are
 * Initialize-group properties. When validation is asked for the Initialize group, the string is
 * rebuilt from scratch and stored in the Live-group output, and Live is added to the returned
 * groups. Serialize and Deserialize must keep the same field order.
 */
namespace Zalrafen.Data {
	using System;
    using System.ComponentModel;
	using System.Drawing.Design;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.CModel.Design;
	using Zalrafen.Kernel.CModel.Design.Dialogs;
    using Zalrafen.Kernel.IO;

	[Category("Data")]
	[VToolBoxItem("ColConcat", "ColConcat", "Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DBConnection))]
	[Serializable]
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
    [ClassIcon("Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design")]
	public class DBConcatColumn : VComponent
	{
		protected VDataSetProperty _DataSet;
		protected VString _Column;
		protected VString _Separator;

		/// <summary>
		/// Output only: it has no public setter and is written only by ValidateComponent2.
		/// </summary>
		protected VString _Concatenated;


		#region -- Input Outout --
		protected override BGroup InputGroups
		{
			get { return BGroup.Initialize; }
		}

		protected override VEdition Edition
		{
			get
			{
				return VEdition.Professional | VEdition.Crew | VEdition.PresenterCrew;
			}
		}
		#endregion

		#region -- Properties --

		[Category("DataSet")]
		[Sort(0)]
		public DBDataSet DataSet
		{
			get { return this._DataSet.Value; }
			set { _DataSet.SetValue(value); }
		}

		[DefaultValue("")]
		[Category("DataSet")]
		[Sort(1)]
		public string Column
		{
			get { return _Column.Value; }
			set { _Column.SetValue(value); }
		}

		[Category("DataSet")]
		[DefaultValue(", ")]
		[Sort(2)]
		public string Separator
		{
			get { return _Separator.Value; }
			set { _Separator.SetValue(value); }
		}

		[VBindable(VBindableSupport.Get)]
		[Category("DataSet")]
		public string Concatenated
		{
			get { return _Concatenated.Value; }
		}
		#endregion


		public DBConcatColumn(VSite site, string name) : base(site, name)
		{
			// Define Properties/Plugs
			_DataSet = new VDataSetProperty(BGroup.Initialize, this, DBDataSet.Empty);
			_Column = new VString(BGroup.Initialize, this, "ID");
			_Separator = new VString(BGroup.Initialize, this, ", ");

			_Concatenated = new VString(BGroup.Live, this, "");
		}
		
		#region -- Persistence Code --
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The fields are written in the order Column, Separator, Concatenated, DataSet, and
			// Deserialize reads them back in that same order. Reordering either side would cast
			// the wrong object on load.
			serializer.WriteVersion(1);

			serializer.Write(this._Column);
			serializer.Write(this._Separator);
			serializer.Write(this._Concatenated);
			serializer.Write(this._DataSet);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			this._Column = (VString)deserializer.ReadObject();
			this._Separator = (VString)deserializer.ReadObject();
			this._Concatenated = (VString)deserializer.ReadObject();
			this._DataSet = (VDataSetProperty)deserializer.ReadObject();
		}
		#endregion

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// The string is recomputed only when the Initialize group is being validated. Other
			// group validations leave the last result in place.
			if ((groups & BGroup.Initialize) != 0)
			{
				DBDataSet dataSet = this.DataSet;

				System.Text.StringBuilder sb = new System.Text.StringBuilder();

				int rows = dataSet.Rows;
				bool first = true;
				string sep = _Separator.Value;
				string col = _Column.Value;

				// A null column name leaves the builder empty, so Concatenated becomes "".
				if (col != null)
				{
					for (int i = 0; i < rows; ++i)
					{
						object val = dataSet.Data[i][col];
						// Null cells are skipped entirely, with no separator for them. For
						// example, the cells "a", null, "b" with ", " give "a, b".
						if (val != null)
						{
							// The separator goes only before the second and later appended values.
							// A null separator joins the values with nothing between them.
							if (!first && sep != null)
							{
								sb.Append(sep);
							}

							first = false;

							// Invariant culture keeps number formatting independent of the machine
							// locale, so 1.5 is written as "1.5" and never "1,5".
							sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", val);
						}
					}
				}

				_Concatenated.SetValue(sb.ToString());

				// Adding Live makes the new Concatenated value propagate to whatever reads it.
				groups |= BGroup.Live;
			}
			return groups;
		}
	}
}
