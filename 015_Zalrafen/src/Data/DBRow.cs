/*
 * Exposes one row of a data set through user-added dynamic output properties, each filled from the
 * column of the same name. Through ICustomModel, the designer adds float, int, bool or string
 * outputs using the nested ITEM class, and removes existing ones the same way. When validation
 * covers the Initialize group, the selected row index is optionally wrapped and every dynamic
 * property is set from that row. DataValid reports whether any property was filled. Dynamic
 * properties are saved as tags after the fixed fields and are recreated only in OnDeserialization.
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
    using Zalrafen.Kernel.CModel.Design.Dialogs;
    using Zalrafen.Kernel.IO;

	[VToolBoxItem("Row", "Row", "Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DBConnection))]
	[Category("Data")]
	[Serializable]
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
    [ClassIcon("Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design")]
	public class DBRow : VComponent, ICustomModel
	{
		protected VDataSetProperty _DataSet;
		protected VInt32 _Row;
		protected VBoolean _RowWrap;
		protected VBoolean _DataValid;

		#region -- OnDeserialisation / Deserialisation --
		/// <summary>
		/// Holds the dynamic property tags read in Deserialize until OnDeserialization turns them
		/// into properties.
		/// </summary>
		private System.Collections.ArrayList _deser;

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(this._DataSet);
			serializer.Write(this._Row);
			serializer.Write(this._RowWrap);
			serializer.Write(this._DataValid);

			// Each dynamic property is preceded by true, and a final false ends the list. For
			// example, two dynamic properties are written as true, tag, true, tag, false.
			foreach (PropertyDescriptor dpd in this.Properties)
			{
				VDynamicPropertyDescriptor dp = dpd as VDynamicPropertyDescriptor;
				if (dp != null)
				{
					serializer.Write(true);
					serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(dp));
				}
			}
			serializer.Write(false);
		}
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._DataSet = (VDataSetProperty)deserializer.ReadObject();
			this._Row = (VInt32)deserializer.ReadObject();
			this._RowWrap = (VBoolean)deserializer.ReadObject();
			this._DataValid = (VBoolean)deserializer.ReadObject();

			this._deser = new System.Collections.ArrayList();

			// Read Out every Property to Read in the Names
			bool cont = false;
			// Reads marker/tag pairs until the terminating false written by Serialize. With no
			// dynamic properties, only that single false is consumed.
			do
			{
				cont = deserializer.ReadBoolean();
				if (cont)
				{
					this._deser.Add(deserializer.ReadObject());
				}
			}
			while (cont);

		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			// The properties are added only after base.OnDeserialization has run. The list is then
			// cleared, so a second call adds nothing.
			foreach (VDynamicPropertyDescriptor.SerialisationTag tag in this._deser)
			{
				Properties.Add(tag.Create());
			}
			this._deser.Clear();
		}
		#endregion

		#region -- Input Outout --
		protected override BGroup InputGroups
		{
			get { return BGroup.Initialize; }
		}
		protected override VEdition Edition
		{
			get
			{
				return (VEdition.Professional | VEdition.Crew | VEdition.PresenterCrew);
			}
		}
		#endregion

		#region -- Properties --

		[Category("DataSet")]
		[Sort(0)]
		public DBDataSet DataSet
		{
			get
			{
				return this._DataSet.Value;
			}
			set
			{
				_DataSet.SetValue(value);
			}
		}

		[DefaultValue(0)]
		[Category("DataSet")]
		[Sort(1)]
		public int Row
		{
			get { return _Row.Value; }
			set { _Row.SetValue(value); }
		}

		[Category("DataSet")]
		[DefaultValue(false)]
		[Sort(2)]
		public bool RowWrap
		{
			get { return _RowWrap.Value; }
			set { _RowWrap.SetValue(value); }
		}

		#endregion

		public DBRow(VSite site, string name) : base(site, name)
		{
			// Define Properties/Plugs
			_DataSet = new VDataSetProperty(BGroup.Initialize, this, DBDataSet.Empty);
			_Row = new VInt32(BGroup.Initialize, this, 0);
            _Row.Favored = true;

            _RowWrap = new VBoolean(BGroup.Initialize, this, false);

			// DataValid is in the Live group, so it changes as a result of Initialize validation,
			// not as an input.
			_DataValid = new VBoolean(BGroup.Live, this, false);
		}


		[VBindable(VBindableSupport.Get)]
		[Category("Data")]
		public bool DataValid
		{
			get { return _DataValid.Value; }
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Initialize) != 0)
			{
				// FillProperties reads the cached field, not the DataSet property, so the field
				// must be set before the call.
				this.dataSet = DataSet;
				this.row = row;

				// The boolean result of FillProperties becomes the DataValid output.
				this._DataValid.SetValue(FillProperties(this._Row.Value, this._RowWrap.Value));
				
				groups |= BGroup.Live;
			}
			return groups;
		}

		private DBDataSet dataSet;
		private int row;

		private bool FillProperties(int rowIndex, bool rowWrap)
		{
			int rows = dataSet.Rows;

			// Without wrapping, the raw index is used and an out-of-range index is handled below
			// by clearing the outputs.
			if (rowWrap)
			{
				if (rows == 0)
				{
					// An empty data set forces index 0, which then fails the range check, so every
					// output is set to null.
					rowIndex = 0;
				}
				else if (rowIndex >= 0)
				{
					// For example, with 5 rows, index 7 becomes 2.
					rowIndex = rowIndex % rows;
				}
				else
				{
					// C# % keeps the dividend's sign, hence the extra add. For -1 with 5 rows: -1
					// % 5 = -1, 5 + -1 = 4, 4 % 5 = 4. For -5: -5 % 5 = 0, and (5 + 0) % 5 = 0.
					rowIndex = (rows + (rowIndex % rows)) % rows;
				}
			}

            // Becomes true once any property is filled from the row. It stays false with no
            // dynamic properties, an out-of-range row, or when every fill throws.
            bool first = false;

            foreach (PropertyDescriptor p in this.Properties)
            {
                // A failing column lookup, conversion or set is swallowed, so that property keeps
                // its previous value and the remaining properties are still processed.
                try
                {
                    VDynamicPropertyDescriptor vp = p as VDynamicPropertyDescriptor;
                    if (vp != null)
                    {
                        if (rowIndex >= 0 && rowIndex < rows)
                        {
                            // The column is looked up by the property's name, and the cell is
                            // converted to the property's declared type.
                            vp.SetValue(this, VConvert.ChangeType(dataSet.Data[rowIndex][vp.Name], vp.PropertyType));
                            first = true;
                        }
                        else
                        {
                            // An out-of-range row clears each dynamic output to null rather than
                            // leaving stale values.
                            vp.SetValue(this, null);
                        }
                    }
                }
                catch {}
		}

            return first;
		}

		#region --ICustomModel--
		CustomModelTypes ICustomModel.CanAdd
		{
			// Only output properties can be added to a row.
			get { return CustomModelTypes.Output; }
		}

		CustomModelTypes ICustomModel.CanDelete
		{
			get
			{
				CustomModelTypes ca = CustomModelTypes.None;
				// Reports Input and/or Output according to the kinds of dynamic property that
				// exist, and stops scanning once both are found. With none, it reports None.
				foreach (PropertyDescriptor p in this.Properties)
				{
					VDynamicPropertyDescriptor vp = p as VDynamicPropertyDescriptor;
					if (vp != null)
					{
						if (vp.IsInput)
						{
							ca |= CustomModelTypes.Input;
						}
						else
						{
							ca |= CustomModelTypes.Output;
						}
						if ((ca & (CustomModelTypes.Input | CustomModelTypes.Output)) == (CustomModelTypes.Input | CustomModelTypes.Output))
							break;
					}
				}
				return ca;
			}
		}
		object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
		{
			ArrayList a = new ArrayList();

			// Delete items are gathered only when Input or Output is requested. Each is wrapped as
			// an ITEM around its VProperty.
			if ((forType & (CustomModelTypes.Input | CustomModelTypes.Output)) != 0)
			{
				foreach (PropertyDescriptor p in this.Properties)
				{
					VDynamicPropertyDescriptor vp = p as VDynamicPropertyDescriptor;
					if (vp != null)
					{
						if ((forType & CustomModelTypes.Input) != 0)
						{
							if (vp.IsInput) a.Add(new ITEM(vp.VProperty));
						}
						if ((forType & CustomModelTypes.Output) != 0)
						{
							if (vp.IsOutput) a.Add(new ITEM(vp.VProperty));
						}
					}
				}
			}
			return a.ToArray();
		}

		object[] ICustomModel.GetAddItems(CustomModelTypes forType)
		{
			// Returns the shared static list of four type templates for output. Any other request
			// gets null.
			if ((forType & CustomModelTypes.Output) != 0)
				return propOutputItems;
			else
				return null;
		}

		bool ICustomModel.DeleteItem(object item)
		{
			ITEM i = item as ITEM;
			// Objects that are not ITEM are rejected with false.
			if (i == null) return false;

			return i.Delete(this);
		}

		bool ICustomModel.AddItem(object item, string name, string cat)
		{
			ITEM i = item as ITEM;
			if (i == null) return false;

			return i.Add(this, name, cat);
		}

        string ICustomModel.DefaultCategory
        {
            get { return "Data"; }
        }

		/// <summary>
		/// ToString shows these titles in the add list. Each type must also be handled in ITEM.Add,
		/// or adding it returns false.
		/// </summary>
		private static ITEM[] propOutputItems = new ITEM[] 
		{
			new ITEM("float", typeof(float)),

			new ITEM("int", typeof(int)),
			new ITEM("bool", typeof(bool)),
			new ITEM("string", typeof(string)),
		};

		/// <summary>
		/// Plays two roles. Built from a type, it is an add template with no Name, TypeName or
		/// Category (they return null). Built from a VProperty, it is a delete target that reads
		/// and edits that property's descriptor.
		/// </summary>
		private class ITEM : ICustomModelItem
		{
            public bool CanChangeName { get { return false; } }
            
			private string title;
            private System.Type addType;

			private object delObject;

            public string Name
            {
                get { return delObject is VProperty ? ((VProperty)delObject).PropertyDescriptor.Name : null; }
                // Renaming is ignored here, matching CanChangeName being false.
                set { }
            }
            public string TypeName
            {
                get { return delObject is VProperty ? ((VProperty)delObject).PropertyDescriptor.PropertyType.Name : null; }
            }
            public bool CanChangeCategory {
                get { return true; }
            }
            public string Category
            {
                get { return delObject is VProperty ? ((VProperty)delObject).PropertyDescriptor.Category : null; }
                set { if (delObject is VProperty) (((VProperty)delObject).PropertyDescriptor as VDynamicPropertyDescriptor).SetCategory(value); }
            }

            
			public ITEM(VProperty p)
			{
                this.title = p.PropertyDescriptor.Name;
				this.delObject = p;
			}

            public ITEM(string title, System.Type type)
			{
				this.title = title;
                this.addType = type;
			}

			public override string ToString()
			{
				return title;
			}


			/// <summary>
			/// Creates a Live-group property with a zero, false or null initial value for the
			/// template's type. For any other type, nothing is added and false is returned.
			/// </summary>
			public bool Add(DBRow row, string name, string category)
			{
                if (this.addType == typeof(float))
                {
                    row.Properties.Add(new VDynamicPropertyDescriptor(name, category, false, new VSingle(BGroup.Live, row, 0f), typeof(float)));
                    return true;
                }
                if (this.addType == typeof(int))
                {
                    row.Properties.Add(new VDynamicPropertyDescriptor(name, category, false, new VInt32(BGroup.Live, row, 0), typeof(int)));
                    return true;
                }
                if (this.addType == typeof(bool))
                {
                    row.Properties.Add(new VDynamicPropertyDescriptor(name, category, false, new VBoolean(BGroup.Live, row, false), typeof(bool)));
                    return true;
                }
                if (this.addType == typeof(string))
                {
                    row.Properties.Add(new VDynamicPropertyDescriptor(name, category, false, new VString(BGroup.Live, row, null), typeof(string)));
                    return true;
                }
                return false;
			}

			/// <summary>
			/// Only items built from a VProperty can delete. The descriptor is removed from the
			/// row's properties before the property is disposed. Add templates return false.
			/// </summary>
			public bool Delete(DBRow row)
			{
				if (delObject is VProperty)
				{
					VProperty vp = (VProperty)delObject;
					VComponent.SaveRemoveProperty(row.Properties, vp.PropertyDescriptor);
					vp.Dispose();
					return true;
				}
				return false;
			}
		}
		#endregion

	}
}
