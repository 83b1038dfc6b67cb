/*
 * Three components run database commands through connHost and publish the results as output
 * properties: DBQuery keeps result rows and copies one row into its dynamic properties, DBNonQuery
 * keeps an affected-row count, and DBScalarQuery keeps one float. Each ExecuteInternal stores its
 * raw result only in a plain field. The matching ValidateComponent2 calls the base validation
 * first, then, if newData2 is set, clears it and copies that field into the output property.
 * DBQuery also copies its group B inputs into private fields during validation; its
 * ExecuteInternal reads behavior and maxRows from those copies. Serialize and Deserialize in each
 * class handle the same fields in the same order, after a version number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Data
{
	/// <summary>
	/// Executes a DB query and returns it's data.
	/// </summary>
	[MetaData]
	public class DBQuery : DBCommand, IDoNotOptimize
	{
		protected VInt32 _Behavior;
		protected VInt32 _MaxRows;
		protected VInt32 _Row;
		protected VBoolean _RowWrap;
		protected VInt32 _Rows;
		protected VDataSetProperty _DataSet;
		protected VBoolean _DataValid;

		#region Functions

		protected override BGroup InputGroups
		{
			get { return base.InputGroups | BGroup.A | BGroup.B | BGroup.D | BGroup.E; }
		}

		#endregion

		#region Properties

		/// <summary>
		/// The default CommandBehavior.Default is 0, the same value the constructor gives
		/// _Behavior.
		/// </summary>
		[DefaultValue(CommandBehavior.Default), VCategory("DataBase")]
		public CommandBehavior Behavior { get { return (CommandBehavior)_Behavior.Value; } set { _Behavior.SetValue((int)value); } }

		/// <summary>
		/// MinMax(1) and the default of 1 match the initial value the constructor gives _MaxRows.
		/// </summary>
		[VCategory("DataBase"), DefaultValue(1), MinMax(1), Sort(4)]
		public int MaxRows { get { return _MaxRows.Value; } set { _MaxRows.SetValue(value); } }

		[VCategory("DataBase"), DefaultValue(0), Sort(4)]
		public int Row { get { return _Row.Value; } set { _Row.SetValue(value); } }

		[VCategory("DataBase"), DefaultValue(false), Sort(5)]
		public bool RowWrap { get { return _RowWrap.Value; } set { _RowWrap.SetValue(value); } }

		/// <summary>
		/// Number of returned Rows.
		/// </summary>
		[VCategory("DataSet"), VBindable(VBindableSupport.Source)]
		public int Rows { get { return _Rows.Value; } }

		/// <summary>
		/// DataSet obtained from query.
		/// </summary>
		[VCategory("DataSet"), VBindable(VBindableSupport.Source)]
		public DBDataSet DataSet { get { return _DataSet.Value; } }

		/// <summary>
		/// Is true if the Data-Properties are currently valid.
		/// </summary>
		[VCategory("DataSet"), VBindable(VBindableSupport.Source)]
		public bool DataValid { get { return _DataValid.Value; } }

		#endregion

		#region Constructors/Destructors

		public DBQuery(VSite site, string name) : base(site, name)
		{
			// The inputs are in group B, so a change to any of them reaches the copy block in
			// ValidateComponent2. The outputs below are in group z.
			_Behavior = new VInt32(BGroup.A | BGroup.B, this, 0);
			_Behavior.Favored = true;
			_MaxRows = new VInt32(BGroup.B, this, 1);
			_Row = new VInt32(BGroup.B, this, 0);
			_RowWrap = new VBoolean(BGroup.B, this, false);
			
			_Rows = new VInt32(BGroup.z, this, 0);
			_DataSet = new VDataSetProperty(BGroup.z, this, DBDataSet.Empty);
			_DataValid = new VBoolean(BGroup.z, this, false);
		}

		#endregion

		#region Methods

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize expects version 3 and reads fields in exactly this order, so any change
			// to this sequence must be made in both methods.
			serializer.WriteVersion(3);
			serializer.Write(_Behavior);
			// Each dynamic property is written as a true marker followed by its tag. The false
			// written after the loop ends the list, which is where the ReadBoolean loop in
			// Deserialize stops.
			foreach (PropertyDescriptor p in Properties)
			{
				VDynamicPropertyDescriptor vp = p as VDynamicPropertyDescriptor;
				if (vp != null)
				{
					serializer.Write(true);
					serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vp));
				}
			}
			serializer.Write(false);

			serializer.Write(_MaxRows);
			serializer.Write(_Row);
			serializer.Write(_RowWrap);
			serializer.Write(_Rows);
			serializer.Write(_DataSet);
			serializer.Write(_DataValid);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			
			deserializer.ReadVersion(3);
			_Behavior = (VInt32)deserializer.ReadObject();

			List<VDynamicPropertyDescriptor.SerialisationTag> lst = new List<VDynamicPropertyDescriptor.SerialisationTag>();
			// The list is registered as late data under "CM" and filled afterwards. The properties
			// are created from it in OnDeserialization, not while reading.
			deserializer.AddLateData(this, "CM", lst);
			while (deserializer.ReadBoolean())
				lst.Add((VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject());

			_MaxRows = (VInt32)deserializer.ReadObject();
			_Row = (VInt32)deserializer.ReadObject();
			_RowWrap = (VBoolean)deserializer.ReadObject();
			_Rows = (VInt32)deserializer.ReadObject();
			_DataSet = (VDataSetProperty)deserializer.ReadObject();
			_DataValid = (VBoolean)deserializer.ReadObject();
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			List<VDynamicPropertyDescriptor.SerialisationTag> lst;
			// If no late data was stored under "CM", no dynamic properties are added.
			if (((IDeserializer)sender).TryGetLateData(this, "CM", out lst))
				foreach (VDynamicPropertyDescriptor.SerialisationTag st in lst)
					Properties.Add(st.Create());
		}

		/// <summary>
		/// These are snapshots taken when group B is validated. After a new run, FillProperties
		/// reuses rowIndex and rowWrap as they were at the last group B validation.
		/// </summary>
		private CommandBehavior behavior;
		private int maxRows;
		private int rowIndex;
		private bool rowWrap;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if((groups & BGroup.B) != 0)
			{
				behavior = Behavior;
				maxRows = MaxRows;
				rowIndex = _Row.Value;
				rowWrap = _RowWrap.Value;
			
				// When inputs in group B change, the dynamic properties are refilled from the rows
				// already held. Group z is added to the returned groups when the SetValue call on
				// DataValid returns true.
				if(_DataValid.SetValue(FillProperties(rowIndex, rowWrap)))
					groups |= BGroup.z;
			}

			groups = base.ValidateComponent2(renderer, device, groups);
			// A new result reaches the data set, the outputs and Rows here, after the base
			// validation and only when that flag is set, so a background run never writes them.
			if (newData2)
			{
				newData2 = false;
				_DataSet.SetValue(new DBDataSet(data));
				_DataValid.SetValue(FillProperties(rowIndex, rowWrap));
				_Rows.SetValue(data != null ? data.Length : 0);
			}
			return groups;
		}


		protected override void Cancel(bool byEvent)
		{
		}


		Hashtable[] data;
		protected override bool ExecuteInternal(IDictionary parameters)
		{
			// The result may be null. FillProperties and the Rows count treat null as zero rows.
			// With ASync this runs on a worker, so it only keeps the rows; the next validation
			// builds a new data set from them on every run, even when they are unchanged.
			data = connHost.ExecuteQuery(dbCommand, parameters, behavior, maxRows);
			return true;
		}


		/// <summary>
		/// Copies the row at rowIndex into every dynamic property, matching each property name to a
		/// column name. Returns true only if at least one property received a value from a row in
		/// range.
		/// </summary>
		private bool FillProperties(int rowIndex, bool rowWrap)
		{
			// With wrapping, the index is folded into 0..l-1. For example, with l = 5, an index of
			// 7 becomes 2, -1 becomes (5 + -1) % 5 = 4, and -5 becomes (5 + 0) % 5 = 0. Without
			// wrapping, an index out of range uses the null branch below.
			if (rowWrap)
			{
				int l = data != null ? data.Length : 0;
				if (l == 0)
					rowIndex = 0;
				else
					if (rowIndex >= 0)
						rowIndex %= l;
					else
						rowIndex = (l + (rowIndex % l)) % l;
			}

			bool changed = false;
			foreach(PropertyDescriptor p in Properties)
			{
				// If the lookup or conversion for one property throws, only that property is
				// skipped, and the loop goes on with the next one.
				try
				{
					VDynamicPropertyDescriptor vp = p as VDynamicPropertyDescriptor;
					if (vp != null)
					{
						// With no data or an index outside the rows, each property gets the
						// converted null value, and changed stays false, so DataValid ends up
						// false.
						if (data != null && rowIndex >= 0 && rowIndex < data.Length)
						{
							// The column value is taken from the row's hashtable by property name
							// and converted with invariant culture, so number formats do not
							// depend on the machine locale.
							vp.SetValue(this, VConvert.ChangeType(data[rowIndex][vp.Name], vp.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
							changed = true;
						}
						else
						{
							vp.SetValue(this, VConvert.ChangeType(null, vp.PropertyType));
						}
					}
				}
				catch
				{
				}
			}
			// newRow is set on every call, whether or not any value was filled.
			this.newRow = true;
			return changed;
		}

		#endregion

		protected override bool HasOutputs
		{
			get { return true; }
		}

		public OptimzationBanReason GetReason()
		{ return OptimzationBanReason.Sender; }
	}

	/// <summary>
	/// Executes a DB non-query, like a DELETE, an UPDATE or multiple INSERTs.
	/// </summary>
	[MetaData]
	public class DBNonQuery : DBCommand, IDoNotOptimize
	{
		protected VInt32 _RowsAffected;

		protected override BGroup InputGroups
		{
			get { return base.InputGroups | BGroup.A | BGroup.B | BGroup.D | BGroup.E; }
		}

		[VCategory("Data"), VBindable(VBindableSupport.Source)]
		public int RowsAffected { get { return _RowsAffected.Value; } }
		
		public DBNonQuery(VSite site, string name) : base(site, name)
		{
			// The count starts at 0 until a run completes and ValidateComponent2 publishes a new
			// value.
			_RowsAffected = new VInt32(BGroup.z, this, 0);
			_RowsAffected.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_RowsAffected);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_RowsAffected = (VInt32)deserializer.ReadObject();
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			groups = base.ValidateComponent2(renderer, device, groups);
			// The count of a new run reaches RowsAffected here, never from a background run.
			if (newData2)
			{
				newData2 = false;
				_RowsAffected.SetValue(rowsAffected);
			}
			return groups;
		}


		protected override void Cancel(bool byEvent)
		{
		}


		int rowsAffected;
		protected override bool ExecuteInternal(IDictionary parameters)
		{
			// The count is only stored here. RowsAffected changes in the next validation that sees
			// newData2.
			rowsAffected = connHost.ExecuteNonQuery(dbCommand, parameters);
			return true;
		}

		public OptimzationBanReason GetReason()
		{ return OptimzationBanReason.Sender; }
	}

	/// <summary>
	/// Executes a DB scalar query, like SELECT Name FROM Combo WHERE ID = 1
	/// </summary>
	[MetaData]
	public class DBScalarQuery : DBCommand
	{
		protected VSingle _Scalar;

		protected override BGroup InputGroups
		{
			get { return base.InputGroups | BGroup.A | BGroup.B | BGroup.D | BGroup.E; }
		}

		[VCategory("Data"), VBindable(VBindableSupport.Source)]
		public float Scalar { get { return _Scalar.Value; } }

		public DBScalarQuery(VSite site, string name) : base(site, name)
		{
			// Scalar starts at 0, the same value that a null result produces.
			_Scalar = new VSingle(BGroup.z, this, 0);
			_Scalar.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Scalar);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Scalar = (VSingle)deserializer.ReadObject();
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			groups = base.ValidateComponent2(renderer, device, groups);
			// The value of a new run reaches Scalar here, never from a background run.
			if (newData2)
			{
				newData2 = false;
				_Scalar.SetValue(result);
			}
			return groups;
		}

		protected override void Cancel(bool byEvent)
		{
		}

		float result;
		protected override bool ExecuteInternal(IDictionary parameters)
		{
			object scalar = connHost.ExecuteScalar(dbCommand, parameters);
			// A null result gives 0, and a float is used as it is. Any other type goes through
			// Convert.ChangeType with invariant culture, so a long 42 becomes 42f and the string
			// "3.5" becomes 3.5f. A value that cannot convert throws out of ExecuteInternal.
			if (scalar == null)
				result = 0;
			else
				if (scalar is float)
					result = (float)scalar;
				else
					result = (float)Convert.ChangeType(scalar, typeof(float), System.Globalization.CultureInfo.InvariantCulture);
			return true;
		}
	}
}
