/*
 * Copies a run of cells from one row or column of the workbook held in resWB into the user-added
 * output properties, one cell per property, in the order those properties appear. Sheet,
 * ReadDirection, RangeIndex and CellOffset pick the row or column and the first cell to read. When
 * group B changes, ValidateComponent2 resolves these settings against the worksheet and passes the
 * chosen range to ReadCells, which converts each cell to the type of its target property. Users
 * add, delete, rename and reorder these outputs through the ICustomModel, ICustomModel3 and ITEM
 * members, and fixedPropertiesCount marks where the dynamic properties begin in Properties.
 * Serialize writes the dynamic descriptors after the four settings, and OnDeserialization rebuilds
 * them from late data that Deserialize collects.
 */
namespace Zalrafen.Data
{
	using System;
	using System.ComponentModel;

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Gfx;
    using System.Collections;
	using System.Runtime.Serialization;
	using System.Collections.Generic;
	using Zalrafen.DeviceIO;

	using Syncfusion.XlsIO;

	/// <summary>
	/// Reads a sequence of Excel cells into user defined output properties
	/// </summary>
	[MetaDataAttribute]
	public class ExcelCustomRange : ExcelRangeBase, IManagedCategories, ICustomModel3, ICustomModel, ICustomModelOrdered
	{

		//---------------------------------------------------------------------------------------
		// All instance created properties
		private int fixedPropertiesCount;


		//---------------------------------------------------------------------------------------
		// All member variables that store property values
		protected VInt32 _Sheet;
		/// <summary>
		/// Stored as an int; ValidateComponent2 reads rows when it is 0 and columns for any other
		/// value.
		/// </summary>
		protected VInt32 _ReadDirection;
		/// <summary>
		/// One-based index of the row or column to read; ValidateComponent2 subtracts 1 before
		/// using it.
		/// </summary>
		protected VInt32 _RangeIndex;
		/// <summary>
		/// Zero-based count of cells to skip before the first cell is copied; negative values are
		/// treated as 0.
		/// </summary>
		protected VInt32 _CellOffset;

		//---------------------------------------------------------------------------------------
		// InputGroups and precalc requirements

		protected override BGroup InputGroups
		{
			get
			{
				// Group B holds the four range settings, so a change to any of them starts a
				// re-read in ValidateComponent2.
				return BGroup.A | BGroup.B;
			}
		}


		/// <summary>
		/// The Constructor
		/// </summary>
		/// <param name="site"></param>
		/// <param name="name"></param>
		public ExcelCustomRange
		(VSite site, string name) : base(site, name)
		{
			//---------------------------------------------------------------------------------------
			// All member variable instanciations. This is only required for classes, structs can not have member initializors
			_Sheet = new VInt32(BGroup.B, this, 1);
			_RangeIndex = new VInt32(BGroup.B, this, 1);
			_ReadDirection = new VInt32(BGroup.B, this, 0);
			_CellOffset = new VInt32(BGroup.B, this, 0);

			// Taken once the fixed members exist, so every index from this value up belongs to a
			// user-added property; the reading and clearing loops start at this index.
			fixedPropertiesCount = Properties.Count;
		}


		/// <summary>
		/// Serialization
		/// </summary>
		/// <param name="serializer"></param>
		/// <param name="context"></param>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize calls ReadVersion(1), so this byte and the field order that follows must
			// stay in step with it.
			serializer.WriteVersion((byte)1);
			
			//-
			serializer.Write(_Sheet);
			serializer.Write(_RangeIndex);
			serializer.Write(_ReadDirection);
			serializer.Write(_CellOffset);
			// Each dynamic descriptor is preceded by true, and the closing false ends the list;
			// Deserialize loops on ReadBoolean using this framing, so descriptors come back in
			// their Properties order.
			foreach (PropertyDescriptor pd in Properties)
			{
				VDynamicPropertyDescriptor vdpd = pd as VDynamicPropertyDescriptor;
				if (vdpd != null)
				{
					serializer.Write(true);
					serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vdpd));
				}
			}
			serializer.Write(false);
		}


		/// <summary>
		/// Deserialization
		/// </summary>
		/// <param name="serializer"></param>
		/// <param name="context"></param>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			//-
			_Sheet = (VInt32)deserializer.ReadObject();
			_RangeIndex = (VInt32)deserializer.ReadObject();
			_ReadDirection = (VInt32)deserializer.ReadObject();
			_CellOffset = (VInt32)deserializer.ReadObject();
			List<VDynamicPropertyDescriptor.SerialisationTag> All = new List<VDynamicPropertyDescriptor.SerialisationTag>();
			// The list is registered before it is filled, and the same reference is filled
			// afterwards; OnDeserialization fetches it under the "CM" key.
			deserializer.AddLateData(this, "CM", All);
			while (deserializer.ReadBoolean()) All.Add((VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject());
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			// Recomputed before the dynamic descriptors are appended, so it counts only the fixed
			// properties.
			fixedPropertiesCount = Properties.Count;
			
			List<VDynamicPropertyDescriptor.SerialisationTag> All;

			if (((IDeserializer)sender).TryGetLateData<List<VDynamicPropertyDescriptor.SerialisationTag>>(this, "CM", out All))
			{
				foreach (VDynamicPropertyDescriptor.SerialisationTag pd in All)
				{
					Properties.Add(pd.Create());
				}
			}

			OSCOut.FixupSorting(Properties);
		}



		

		//---------------------------------------------------------------------------------------
		// All properties


		/// <summary>
		/// Data sheet number
		/// </summary>
		[VBindable]
		[VCategory("Excel")]
		[DefaultValue(1)]
		[MinMax(1)]
		[Sort(3, 0)]
		public int Sheet
		{
			get
			{
				return _Sheet.Value;
			}
			set
			{
				_Sheet.SetValue(value);
			}
		}

		/// <summary>
		/// Direction of reading cell sequence
		/// </summary>
		[VCategory("Range")]
		[DefaultValue(ExcelReadDirection.Horizontal)]
		[Sort(0, 0)]
		public ExcelReadDirection ReadDirection
		{
			get
			{
				return (ExcelReadDirection)_ReadDirection.Value;
			}
			set
			{
				_ReadDirection.SetValue((int)value);
			}
		}

		/// <summary>
		/// Reads cell sequence of columns or rows for single sequence
		/// </summary>
		[VCategory("Range")]
		[DefaultValue(1)]
		[MinMax(1, 65535, 1)]
		[Sort(1, 0)]
		public int RangeIndex
		{
			get
			{
				return _RangeIndex.Value;
			}
			set
			{
				_RangeIndex.SetValue(value);
			}
		}

		/// <summary>
		/// Start offset of cells
		/// </summary>
		[VCategory("Range")]
		[DefaultValue(0)]
		[MinMax(0, 65535, 1)]
		[Sort(2, 0)]
		public int CellOffset
		{
			get
			{
				return _CellOffset.Value;
			}
			set
			{
				_CellOffset.SetValue(value);
			}
		}

		/// <summary>
		/// All Code to recalculate data
		/// </summary>
		/// <param name="renderer"></param>
		/// <param name="device"></param>
		/// <param name="groups"></param>
		/// <returns></returns>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
			groups = base.ValidateComponent2(renderer, device, groups);

			if ((groups & BGroup.B) != 0)
			{
				int Offset = _CellOffset.Value;

				if (Offset < 0)
				{
					Offset = 0;
				}

				bool recalc = false;
				if (resWB != null && resWB.IsValid)
				{
					IWorkbook wb = resWB.Workbook;
					if (wb != null)
					{
						int WS = _Sheet.Value - 1;
						int Index = _RangeIndex.Value - 1;
						// A sheet number outside the workbook skips the reading and the clearing,
						// so the outputs keep their previous values.
						if (WS >= 0 && WS < wb.Worksheets.Count)
						{
							IWorksheet ws = wb.Worksheets[WS];
							IRange[] Ranges = null;
							if (_ReadDirection.Value == 0)
							{
								// Index 0 (RangeIndex 1) is the first entry of this array, not
								// necessarily sheet row or column 1; the shift below corrects for
								// that.
								Ranges = ws.Rows;
							}
							else
							{
								Ranges = ws.Columns;
							}
							if (Ranges != null && Ranges.Length > 0)
							{
								int startRow;
								int startCol;
								int initOffset = 0;

								// When the first range starts at a positive row and column, Index
								// and Offset are moved from sheet positions to positions within
								// Ranges. For example, reading rows with Index 4, Offset 0,
								// startRow 3 and startCol 2 gives Index 3 and Offset -2.
								GetFirstCellOffsets(Ranges[0], out startRow, out startCol);
								if (startCol > 0 && startRow > 0)
								{
									if (_ReadDirection.Value == 0)
									{
										Index = Index - startCol + 1;
										Offset = Offset - startRow + 1;
									}
									else
									{
										Index = Index - startRow + 1;
										Offset = Offset - startCol + 1;
									}
									// A negative Offset means the requested start lies before the
									// first available cell; it passes as initOffset so that
									// ReadCells fills that many leading properties with defaults,
									// and reading starts at cell 0.
									if (Offset < 0)
									{
										initOffset = Offset;
										Offset = 0;
									}
								}

								if (Index >= 0 && Index < Ranges.Length)
								{
									if (Offset >= 0)
									{
										recalc = ReadCells(Ranges[Index], Offset, initOffset);
									}
								}
							}
							// Reached when there are no ranges, the index is out of range, or no
							// cell was assigned; every dynamic output is reset to 0, 0.0, an empty
							// string or DateTime.MinValue.
							if (!recalc)
							{
								int i = fixedPropertiesCount;
								for (int count = Properties.Count; i < count; i++)
								{
									Type pt = Properties[i].PropertyType;
									VDynamicPropertyDescriptor vdpd = Properties[i] as VDynamicPropertyDescriptor;

									if (pt == typeof(Single))
										vdpd.SetValue(this, 0f);
									else if (pt == typeof(Double))
										vdpd.SetValue(this, 0.0);
									else if (pt == typeof(String))
										vdpd.SetValue(this, string.Empty);
									else if (pt == typeof(DateTime))
										vdpd.SetValue(this, DateTime.MinValue);
								}
							}
						}
					}
					// Output groups are flagged whenever the workbook is valid, even if the sheet
					// number matched nothing.
					groups |= (BGroup.a | BGroup.b);
				}

			}
			return groups;



		}

		/// <summary>
		/// Fills the dynamic properties in order from fixedPropertiesCount and returns true if at
		/// least one cell was assigned. A property of a type other than the four handled still
		/// takes up a cell but keeps its value.
		/// </summary>
		private bool ReadCells(IRange selectedRange, int startIndex, int startOffset)
		{
			if (selectedRange == null) return false;

			int Offset = startOffset;
			int i = fixedPropertiesCount;
			int count = Properties.Count;

			// Each missing leading cell resets one property to its default; with startOffset -2,
			// the first two properties are cleared and Offset ends at 0.
			while (Offset < 0 && i < count)
			{
				Type pt = Properties[i].PropertyType;
				VDynamicPropertyDescriptor vdpd = Properties[i++] as VDynamicPropertyDescriptor;

				if (pt == typeof(Single))
					vdpd.SetValue(this, 0f);
				else if (pt == typeof(Double))
					vdpd.SetValue(this, 0.0);
				else if (pt == typeof(String))
					vdpd.SetValue(this, string.Empty);
				else if (pt == typeof(DateTime))
					vdpd.SetValue(this, DateTime.MinValue);
				Offset++;
			}

			bool recalc = false;
			// Offset counts the cells skipped until it reaches startIndex. For example, with
			// startIndex 3 and Offset 0, cells 0 to 2 are skipped and cell 3 goes to the next
			// unfilled property.
			foreach (IRange cell in selectedRange)
			{
				// Reading stops once every dynamic property has a value, even if the range has
				// more cells.
				if (i >= count)
				{
					break;
				}

				if (Offset < startIndex)
				{
					Offset++;
				}
				else
				{
					Type pt = Properties[i].PropertyType;
					VDynamicPropertyDescriptor vdpd = Properties[i++] as VDynamicPropertyDescriptor;
					recalc = true;

					// Numeric targets take the stored number first, then the cached result of a
					// formula, and otherwise 0.
					if (pt == typeof(Single))
					{
						if (cell.HasNumber)
						{
							vdpd.SetValue(this, (Single)cell.Number);
						}
						else if (cell.HasFormulaNumberValue)
						{
							vdpd.SetValue(this, (Single)cell.FormulaNumberValue);
						}
						else
						{
							vdpd.SetValue(this, 0f);
						}
					}
					else if (pt == typeof(Double))
					{
						if (cell.HasNumber)
						{
							vdpd.SetValue(this, cell.Number);
						}
						else if (cell.HasFormulaNumberValue)
						{
							vdpd.SetValue(this, cell.FormulaNumberValue);
						}
						else
						{
							vdpd.SetValue(this, 0.0);
						}
					}
					else if (pt == typeof(string))
					{
						// Plain cells give their displayed text; formula cells give the formula's
						// string result.
						if (cell.HasFormula == false)
						{
							vdpd.SetValue(this, cell.Text);
						}
						else
						{
							vdpd.SetValue(this, cell.FormulaStringValue);
						}
					}
					else if (pt == typeof(DateTime))
					{
						if (cell.HasDateTime)
						{
							vdpd.SetValue(this, cell.DateTime);
						}
						else if (cell.HasFormulaDateTime)
						{
							vdpd.SetValue(this, cell.FormulaDateTime);
						}
						else
						{
							vdpd.SetValue(this, DateTime.MinValue);
						}
					}
				}
			}

			// Properties left over after the last cell are reset, so a short range never leaves
			// values from an earlier read.
			while (i < count)
			{
				Type pt = Properties[i].PropertyType;
				VDynamicPropertyDescriptor vdpd = Properties[i++] as VDynamicPropertyDescriptor;

				if (pt == typeof(Single))
					vdpd.SetValue(this, 0f);
				else if (pt == typeof(Double))
					vdpd.SetValue(this, 0.0);
				else if (pt == typeof(String))
					vdpd.SetValue(this, "");
				else if (pt == typeof(DateTime))
					vdpd.SetValue(this, DateTime.MinValue);
			}
			return recalc;
		}


		#region ICustomModel implementation
		/// <summary>
		/// Only output properties can be added; the templates below all have isInput false.
		/// </summary>
		CustomModelTypes ICustomModel.CanAdd
		{
			get
			{
				return CustomModelTypes.PropertyOutput;
			}
		}

		/// <summary>
		/// Deletion is offered only while at least one dynamic output property exists.
		/// </summary>
		CustomModelTypes ICustomModel.CanDelete
		{
			get
			{
				foreach (PropertyDescriptor pd in Properties)
				{
					VDynamicPropertyDescriptor vdpd = pd as VDynamicPropertyDescriptor;
					if (vdpd != null && vdpd.IsOutput)
					{
						return CustomModelTypes.PropertyOutput;
					}
				}
				return CustomModelTypes.None;
			}
		}

		/// <summary>
		/// Builds a new wrapper around each dynamic output property; only these wrappers carry a
		/// property, which Delete and GetItem need.
		/// </summary>
		object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
		{
			ArrayList list = new ArrayList();

			if ((forType & CustomModelTypes.PropertyMask) != 0)
			{
				foreach (PropertyDescriptor pd in Properties)
				{
					VDynamicPropertyDescriptor vdpd = pd as VDynamicPropertyDescriptor;
					if (vdpd != null)
					{
						if (((forType & CustomModelTypes.PropertyOutput) != 0))
						{
							if (vdpd.IsOutput) list.Add(new ITEM(vdpd.VProperty));
						}
					}
				}
			}
			return list.ToArray();
		}

		object[] ICustomModel.GetAddItems(CustomModelTypes forType)
		{
			if ((forType & CustomModelTypes.PropertyOutput) != 0)
			{
				// Returns the shared static templates, so each add reuses the same ITEM instances.
				return propOutputItems;
			}

			return null;
		}

		/// <summary>
		/// Templates for the four supported output types; Add uses addType to pick the property
		/// class, and each property is created in groups a and b.
		/// </summary>
		static ITEM[] propOutputItems = new ITEM[] {
			new ITEM("float", typeof(Single), false){ Icon = "AppIcons.CustomModelEditor.ValueFloat" },
			new ITEM("double", typeof(Double), false){ Icon = "AppIcons.CustomModelEditor.ValueDouble" },
			new ITEM("string", typeof(String), false){ Icon = "AppIcons.CustomModelEditor.ValueString" },
			new ITEM("DateTime", typeof(DateTime), false)
		};

		/// <summary>
		/// Only wrappers from GetDeleteItems can delete; a template has no property and returns
		/// false.
		/// </summary>
		bool ICustomModel.DeleteItem(object item)
		{
			ITEM i = item as ITEM;
			if (i != null && i.Delete(this))
			{
				OSCOut.FixupSorting(Properties);
				return true;
			}
			return false;
		}

		string ICustomModel.DefaultCategory
		{
			get
			{
				return "Args";
			}
		}

		bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
		{
			newInput = null;
			newOutput = null;
			ITEM i = item as ITEM;
			if (i != null)
			{
				// A null name gets a unique name built from the template title, such as "float".
				if (i.Add(this, name ?? CustomModelHelper.GetUniqueMemberName(this, item.ToString()), cat, out newInput, out newOutput))
				{
					OSCOut.FixupSorting(Properties);
					return true;
				}
			}

			return false;
		}
		#endregion

		string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
		{
			addTypes = CustomModelTypes.Outputs;
			return SR.CV_DataOutputs;
		}

		object ICustomModel3.GetItem(IMember m)
		{
			if (m != null)
			{
				// Wrappers are rebuilt on every call, so the match is made on the property
				// reference, not on the wrapper.
				foreach (ITEM i in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All))
				{
					if (i.Property == m) return i;
				}
			}
			return null;
		}
		/// <summary>
		/// Moves a property next to the target, or one step up or down when there is no target. For
		/// example, in [a,b,c,d,e,f], moving c after e gives isrc 2 and idst 4, which drops to 3
		/// and then rises back to 4; removing index 2 and inserting at 4 yields [a,b,d,e,c,f].
		/// </summary>
		public void MoveItem(object item, object target, bool before)
		{
			VProperty src = item is ITEM ? ((ITEM)item).Property : null;
			VProperty dst = target is ITEM ? ((ITEM)target).Property : null;

			if (src != null)
			{
				int isrc = Properties.IndexOf(src.PropertyDescriptor);
				// With no target, the last item cannot move further down.
				if ((isrc + 1) == Properties.Count && !before && dst == null) return;

				int idst = dst != null ? Properties.IndexOf(dst.PropertyDescriptor) : -1;

				if (idst < 0)
				{
					// Moving the first item up gives idst -1, which the check below ignores.
					if (before) idst = isrc - 1;
					else idst = isrc + 1;
				}

				if (isrc >= 0 && idst >= 0 && isrc != idst)
				{
					if (isrc < idst) idst--;
					if (!before) idst++;

					// PropertyDescriptorList doesn't propagate remove notifications, we have to do that trick...
					for (int cnt = Properties.Count; cnt > 0; cnt >>= 1)
					{
						// The halving loop reaches 1 for any positive count, so the add-and-remove
						// pair runs once before the real move.
						if (cnt == 1)
						{
							Properties.Add(src.PropertyDescriptor);
							Properties.RemoveAt(Properties.Count - 1);
							break;
						}
					}

					Properties.RemoveAt(isrc);
					Properties.Insert(idst, src.PropertyDescriptor);
					// The new order is applied to sorting here, after the property is reinserted.
					OSCOut.FixupSorting(Properties);
				}
			}
		}

		#region IManagedCategories implementation
		public bool CanSort { get { return true; } }

		/// <summary>
		/// Category order used by GetSortedCats; the "Args" default category for new properties is
		/// not listed.
		/// </summary>
		[Localizable(false)]
		static readonly string[] SORTED = new string[] { "Excel", "Range", "Cell" };

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}
		#endregion



		/// <summary>
		/// An Item for the custom properties collection
		/// </summary>
		class ITEM : ICustomModelItem, ICustomModelItemDetails
		{
			/// <summary>
			/// The property name for wrappers of existing properties, or the type label for
			/// templates; ToString returns it, and AddItem uses it as the base for unique names.
			/// </summary>
			string title;
			Type addType;
			bool isInput;
			/// <summary>
			/// Holds the wrapped VProperty; it stays null for templates, which makes Property,
			/// Name, TypeName and Category return null.
			/// </summary>
			object delObject;

			public VProperty Property { get { return delObject as VProperty; } }
			public string TooltipText { get; set; }

			/// <summary>
			/// Returns the icon name for the corresponding model
			/// </summary>
			[Localizable(false)]
			public string Icon { get; set; }

			public bool CanChangeName
			{
				get
				{
					return true;
				}
			}

			// -----------------------------------------
			// ICustomModelItemDetails

			public string Name
			{
				get
				{
					if (delObject is VProperty) return ((VProperty)delObject).PropertyDescriptor.Name;
					return null;
				}
				set
				{
					// The new name is trimmed; blank or unchanged names are ignored, and any other
					// name is made unique within the owner before the rename.
					value = value?.Trim();
					if (value != Name && !string.IsNullOrWhiteSpace(value))
					{
						value = CustomModelHelper.GetUniqueMemberName(((VProperty)delObject).Owner, value);
						((VDynamicPropertyDescriptor)((VProperty)delObject).PropertyDescriptor).SetName(value);
					}
				}
			}

			public string TypeName
			{
				get
				{
					if (delObject is VProperty) return ((VProperty)delObject).PropertyDescriptor.PropertyType.Name;
					return null;
				}
			}

			public bool CanChangeCategory
			{
				get
				{
					return true;
				}
			}

			public string Category
			{
				get
				{
					if (delObject is VProperty) return ((VProperty)delObject).PropertyDescriptor.Category;
					return null;
				}
				set
				{
					if (delObject is VProperty) ((VDynamicPropertyDescriptor)((VProperty)delObject).PropertyDescriptor).SetCategory(value);
				}
			}


			/// <summary>
			/// Wraps an existing property so that it can be renamed, recategorised or deleted.
			/// </summary>
			public ITEM(VProperty p)
			{
				this.title = p.PropertyDescriptor.Name;
				this.delObject = p;
			}

			/// <summary>
			/// Creates an add template that holds only a label, the value type and the input flag.
			/// </summary>
			public ITEM([Localizable(false)] string title, Type type, bool isInput)
			{
				this.title = title;
				this.isInput = isInput;
				this.addType = type;
			}

			public override string ToString()
			{
				return title;
			}

			/// <summary>
			/// Adds a new Property
			/// </summary>
			/// <param name="excelRange"></param>
			/// <param name="newInput"></param>
			/// <param name="newOutput"></param>
			/// <returns></returns>
			public bool Add(ExcelCustomRange excelRange, string name, string category, out IMember newInput, out IMember newOutput)
			{
				// The finally block passes the created property to newInput or newOutput according
				// to isInput; an unsupported type returns false and leaves both null.
				newInput = null;
				newOutput = null;
				VProperty vp = null;

				try
				{
					if (addType == typeof(Single))
					{
						excelRange.Properties.Add(new VDynamicPropertyDescriptor(name,
														  category,
														  isInput,
														vp = new VSingle(isInput ? BGroup.A : (BGroup.a | BGroup.b),
																		excelRange, 0f),
														typeof(Single)));
						return true;
					}
					else if (addType == typeof(Double))
					{
						excelRange.Properties.Add(new VDynamicPropertyDescriptor(name,
														  category,
														  isInput,
														vp = new VDouble(isInput ? BGroup.A : (BGroup.a | BGroup.b),
																		excelRange, 0f),
														typeof(Double)));
						return true;
					}
					else if (addType == typeof(string))
					{
						excelRange.Properties.Add(new VDynamicPropertyDescriptor(name,
														category,
														isInput,
						vp = new VString(isInput ? BGroup.A : (BGroup.a | BGroup.b),
														excelRange, null),
														typeof(string)));
						return true;
					}
					else if (addType == typeof(DateTime))
					{
						// DateTime values are held in a VAnyObject that starts at 0, and
						// ValidateComponent2 overwrites this value on the next read.
						excelRange.Properties.Add(new VDynamicPropertyDescriptor(name,
											category,
											isInput,
										vp = new VAnyObject(isInput ? BGroup.A : (BGroup.a | BGroup.b),
														excelRange, 0),
											typeof(DateTime)));
						return true;
					}


				}
				finally
				{
					if (isInput) newInput = vp;
					else newOutput = vp;
				}
				return false;
			}

			public bool Delete(ExcelCustomRange excelRange)
			{
				if (delObject is VProperty)
				{
					VProperty vp = (VProperty)delObject;
					// Removes the descriptor from Properties and disposes the property; DeleteItem
					// then re-sorts the remaining properties.
					VComponent.SaveRemoveProperty(excelRange.Properties, vp.PropertyDescriptor);
					vp.Dispose();
					return true;
				}
				return false;
			}
		}
	}
}
