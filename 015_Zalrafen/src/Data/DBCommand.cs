/*
 * A node that runs a database command against the connection host of a Database resource, feeding
 * user-added dynamic input properties in as parameters and handing results back to the node graph.
 * DBCommand collects the inputs into an ordered table and calls ExecuteInternal, either directly
 * or on a delegate worker. The outcome is recorded in the newData and newError flags. The next
 * ValidateComponent2 pass turns those flags into Output groups and queued Data or Error events.
 * DBQuery stores the returned rows, copies the selected row into the dynamic properties, and
 * persists those properties as tags that are rebuilt after deserialization.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Data
{
	/// <summary>
	/// Abstract base: subclasses supply Cancel, ExecuteInternal and _CanAdd, and can react to
	/// newData2 and newRow after calling the base ValidateComponent2.
	/// </summary>
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[VToolBoxItem("Commands", "Commands", "Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design", ParentItem=typeof(DBConnection))]
	[ClassIcon("Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design")]
	[Category("Data")]
	public abstract class DBCommand : DBBase , IValueGenerator, ICustomModel
	{
		#region Values

		protected VResourceProperty _Database;
		protected VString _Command;
		protected VInt32 _ExecMode;
		protected VBoolean _Asynchron;
		/// <summary>
		/// Data and Error events are only queued from ValidateComponent2, never fired directly from
		/// an execution path.
		/// </summary>
		VStaticEvent _Data;
        VStaticEvent _Error;
        /// <summary>
        /// Bound by name to the OnExecute handler, so it is the event-driven way to run the
        /// command.
        /// </summary>
        VStaticMethod _Execute;

		#endregion

		#region Members

		/// <summary>
		/// Resolved from the Database resource on each AlwaysOnChange validation. It is null when
		/// no valid database is set, and then Execute returns false without running.
		/// </summary>
		protected DBConnectionHost connHost;
		/// <summary>
		/// Handed back into GetDBCommand on each rebinding, so the host receives the previous
		/// command object along with the new command text.
		/// </summary>
		protected System.ComponentModel.Component dbCommand;

		/// <summary>
		/// Set by a successful synchronous run, by OnExecute or by the async callback, and consumed
		/// and cleared in ValidateComponent2.
		/// </summary>
		bool newData;
        bool newError;
		protected bool newData2;
		/// <summary>
		/// Snapshot of Asynchron taken on AlwaysOnChange, so toggling the property only takes
		/// effect at the next such validation.
		/// </summary>
		bool async;
		protected bool newRow;
		/// <summary>
		/// True from BeginInvoke until the completion callback runs, and it makes Execute refuse
		/// overlapping runs.
		/// </summary>
		bool executing;

		#endregion

		#region CustomModel Properties

		/// <summary>
		/// Shared template items returned as-is by GetAddItems; each describes a type that ITEM.Add
		/// can turn into a dynamic property.
		/// </summary>
		static ITEM[] propInputItems = new ITEM[]
			{
				new ITEM("float", typeof(float), true),
				new ITEM("int", typeof(int), true),
				new ITEM("bool", typeof(bool), true),
				new ITEM("string", typeof(string), true)
			};
		static ITEM[] propOutputItems = new ITEM[]
			{
				new ITEM("float", typeof(float), false),
				new ITEM("int", typeof(int), false),
				new ITEM("bool", typeof(bool), false),
				new ITEM("string", typeof(string), false),
			};

		CustomModelTypes ICustomModel.CanAdd { get { return _CanAdd;  } }
		
		/// <summary>
		/// Scans the dynamic properties and stops once both flags are set. For example, one input
		/// and no outputs gives Input only, and no dynamic properties gives 0.
		/// </summary>
		CustomModelTypes ICustomModel.CanDelete
		{
			get
			{
				CustomModelTypes re = 0;

				foreach (PropertyDescriptor pd in Properties)
				{
					VDynamicPropertyDescriptor pdv = pd as VDynamicPropertyDescriptor;
					if (pdv == null) continue;

					if (pdv.IsInput)
						re |= CustomModelTypes.Input;
					else
						re |= CustomModelTypes.Output;

					if (re == (CustomModelTypes.Input | CustomModelTypes.Output))
						break;
				}

				return re;
			}
		}	
	
		/// <summary>
		/// Wraps each matching dynamic property in an ITEM so it can later be deleted. If forType
		/// has neither flag, the result is an empty array.
		/// </summary>
		object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
		{
			System.Collections.ArrayList re = new System.Collections.ArrayList();
			if ((forType & (CustomModelTypes.Input | CustomModelTypes.Output)) != 0)
				foreach (PropertyDescriptor pd in Properties)
				{
					VDynamicPropertyDescriptor pdv = pd as VDynamicPropertyDescriptor;
					if (pdv == null) continue;

					if ((forType & CustomModelTypes.Input) != 0 && pdv.IsInput)
						re.Add(new ITEM(pdv.VProperty));

					if ((forType & CustomModelTypes.Output) != 0 && pdv.IsOutput)
						re.Add(new ITEM(pdv.VProperty));
				}

			return re.ToArray();
		}

		/// <summary>
		/// If both flags are passed, the input templates win; with neither flag the result is null.
		/// </summary>
		object[] ICustomModel.GetAddItems(CustomModelTypes forType)
		{
			if ((forType & CustomModelTypes.Input) != 0)
				return propInputItems;
			else if ((forType & CustomModelTypes.Output) != 0)
				return propOutputItems;
			else
				return null;
		}

		/// <summary>
		/// Only ITEMs that wrap an existing property delete anything; template items and non-ITEM
		/// objects return false.
		/// </summary>
		bool ICustomModel.DeleteItem(object item)
		{
		    ITEM pdv = item as ITEM;
            return pdv != null && pdv.Delete(this);
		}

		string ICustomModel.DefaultCategory
		{
			get
			{
				return "Data";
			}
		}

        bool ICustomModel.AddItem(object item, string name, string cat)
		{
		    ITEM pdv = item as ITEM;
            return pdv != null && pdv.Add(this, name, cat);
		}

        /// <summary>
        /// Plays two roles: a template (title, type, direction) used by Add, or a wrapper around an
        /// existing VProperty used by Delete and for the name, type and category display.
        /// </summary>
        private class ITEM : ICustomModelItem
        {
            private string title;
            private Type addType;
            private bool isInput;
            private object delObject;

            public bool CanChangeName { get { return false; } }
            public bool CanChangeCategory { get { return true; } }

            /// <summary>
            /// The setter ignores the value, matching CanChangeName returning false.
            /// </summary>
            public string Name
            {
                get
                {
                    if (delObject is VProperty) return ((VProperty)delObject).PropertyDescriptor.Name;
                    return null;
                }
                set
                {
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

            public string Category
            {
                get
                {
                    if (delObject is VProperty) return ((VProperty)delObject).PropertyDescriptor.Category;
                    return null;
                }
                // The cast assumes the wrapped property came from a VDynamicPropertyDescriptor, as
                // GetDeleteItems guarantees.
                set
                {
                    if (delObject is VProperty) ((VDynamicPropertyDescriptor)((VProperty)delObject).PropertyDescriptor).SetCategory(value);
                }
            }
            public ITEM(VProperty p)
            {
                this.title = p.PropertyDescriptor.Name;
                this.delObject = p;
            }

            public ITEM(string title, Type type, bool isInput)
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
            /// Picks the value property class from addType, giving it a 0, false or null default
            /// and the Input or Output group by isInput. Wrapper items have a null addType and
            /// return false.
            /// </summary>
            public bool Add(DBCommand query, string name, string category)
            {
                if (addType == typeof(float))
                    query.Properties.Add(new VDynamicPropertyDescriptor(name,
                        category, isInput, new VSingle(isInput ? BGroup.Input : BGroup.Output, query, 0), typeof(float)));

                else if (addType == typeof(int))
                    query.Properties.Add(new VDynamicPropertyDescriptor(name,
                        category, isInput, new VInt32(isInput ? BGroup.Input : BGroup.Output, query, 0), typeof(int)));

                else if (addType == typeof(bool))
                    query.Properties.Add(new VDynamicPropertyDescriptor(name,
                        category, isInput, new VBoolean(isInput ? BGroup.Input : BGroup.Output, query, false), typeof(bool)));

                else if (addType == typeof(string))
                    query.Properties.Add(new VDynamicPropertyDescriptor(name,
                        category, isInput, new VString(isInput ? BGroup.Input : BGroup.Output, query, null), typeof(string)));

                else
                    return false;

                return true;
            }

            /// <summary>
            /// Removes the descriptor from the owner's property collection before disposing the
            /// value property; template items have no delObject and return false.
            /// </summary>
            public bool Delete(DBCommand cmd)
            {
                if (delObject is VProperty)
                {
                    VProperty del = (VProperty)delObject;
                    VComponent.SaveRemoveProperty(cmd.Properties, del.PropertyDescriptor);
                    del.Dispose();
                    return true;
                }

                return false;
            }
        }

		#endregion

		# region Properties

		[VBindableAttribute(Substitutable = true)]
		[Sort(1)]
		[Category("DataBase")]
		public VResDatabase Database { get { return (VResDatabase)_Database.Value; } set { _Database.Value = value; } }

		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor)),
		TextEditor(VTextType.CSharp, false)]
		[DefaultValue("")]
		[Sort(2)]
		[Category("Command")]
		public string Command { get { return _Command.Value; } set { _Command.SetValue(value); } }


		[DefaultValue(0)]
		[Sort(3)]
		[Category("DataBase")]
		public DBExecMode ExecMode { get { return (DBExecMode)_ExecMode.Value; } set { _ExecMode.SetValue((int)value); } }

		[System.ComponentModel.DefaultValue(true)]
		[Sort(5)]
		[Category("DataBase")]
		public bool Asynchron { get { return _Asynchron.Value; } set { _Asynchron.SetValue(value); } }

		#endregion Properties

		/// <summary>
		/// The configuration properties use the AlwaysOnChange group, so editing any of them sends
		/// the next validation through the rebinding path.
		/// </summary>
		public DBCommand(VSite site, string name) : base(site, name)
		{
			_ExecMode = new VInt32(BGroup.AlwaysOnChange, this, 0); _ExecMode.Favored = true;
			_Database = new VResourceProperty(BGroup.AlwaysOnChange, this, typeof(VResDatabase)); _Database.Favored = true;
			_Command = new VString(BGroup.AlwaysOnChange, this, ""); _Command.Favored = true;
			_Asynchron = new VBoolean(BGroup.AlwaysOnChange, this, false);

			_Execute = new VStaticMethod(BGroup.AlwaysOnChange, this, "Execute", "OnExecute", true);
			_Data = new VStaticEvent(BGroup.Output, this, "Data", "Events");
			_Error = new VStaticEvent(BGroup.Output, this, "Error", "Events");
			
		}

		/// <summary>
		/// Passes byEvent true, so it runs even in the OnValidate exec mode. In async mode Execute
		/// returns false here, and newData is set later by ExecuteInternal_Done instead.
		/// </summary>
		protected void OnExecute (object sender, EventArgs e)
		{
			if (Execute(true)) newData = true;
		}

		#region IVComponent Methodes

		/// <summary>
		/// The write order must match the read order in Deserialize; version 2 appended _Error at
		/// the end.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);

			const byte version = 2;

			serializer.WriteVersion(version);

			serializer.Write(_ExecMode);
			serializer.Write(_Database);
			serializer.Write(_Command);
			serializer.Write(_Asynchron);
			serializer.Write(_Data);
            serializer.Write(_Error);
		}

		/// <summary>
		/// Streams older than version 2 have no _Error entry, which leaves the field null until
		/// OnDeserialization creates it.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			byte version = deserializer.ReadVersion(2);

			this._ExecMode = (VInt32)deserializer.ReadObject();
			this._Database = (VResourceProperty)deserializer.ReadObject();
			this._Command = (VString)deserializer.ReadObject();
			this._Asynchron = (VBoolean)deserializer.ReadObject();
			this._Data = (VStaticEvent)deserializer.ReadObject();

            if (version >= 2)
            {
                this._Error = (VStaticEvent)deserializer.ReadObject();
            }
        }

        protected override void OnDeserialization(object sender)
        {
            // This field is new, make sure it's existend
            if (_Error == null) _Error = new VStaticEvent(BGroup.Output, this, "Error", "Events");

            base.OnDeserialization(sender);
        }


		#endregion IVComponent Methodes

		#region IVComponent Methodes

		/// <summary>
		/// Works in fixed steps: rebind on AlwaysOnChange, execute on configuration or input
		/// changes, then turn the pending flags into Output groups and queued events before calling
		/// the base.
		/// </summary>
		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			bool onChange = false;
			if ((groups & BGroup.AlwaysOnChange) != 0)
			{
				async = _Asynchron.Value;
				// Cancels any pending work before the connection and command are replaced;
				// DBQuery's Cancel does nothing.
				Cancel(false);
				VResDatabase db = Database;
				connHost = (db != null && db.IsValid) ? Database.DBConnectionHost : null;
				if (connHost != null)
					dbCommand = connHost.GetDBCommand(dbCommand, Command, 0, null);
				onChange = true;
			}

            if ((groups & BGroup.Input) != 0)
                onChange = true;

            // In OnValidate mode Execute(false) returns false immediately, so in that mode only
            // the Execute method runs the command.
            if (onChange && Execute(false))
				newData = true;

			// Moves the result to newData2 so a subclass can pick it up after this base call, and
			// sets newRow so the Output group is raised in this same pass.
			if (newData)
			{
				groups |= BGroup.Output;
				newData = false;
				newData2 = true;
				this._Data.EnqueueFire(EventArgs.Empty, 0);
                newRow = true;
			}

            // Raises Error once for each recorded failure, because the flag is cleared here.
            if (newError)
            {
                groups |= BGroup.Output;
                newError = false;
                this._Error.EnqueueFire(EventArgs.Empty, 0);
            }

			// newRow is also set by DBQuery.FillProperties, so a row change without new data still
			// reports Output.
			if (newRow) // not an else to data!!!
			{
				groups |= BGroup.Output;
				newRow = false;
			}

			return base.ValidateComponent2 (renderer, device, groups);
		}
		#endregion IVComponent Methodes
		#region Database

		protected abstract void Cancel(bool byEvent);

        /// <summary>
        /// The guards run in order: mode check, overlap check, then the connection. Only a
        /// successful synchronous run returns true; the async path and every failure return false.
        /// </summary>
        protected virtual bool Execute(bool byEvent)
        {
            if (!byEvent && ExecMode == DBExecMode.OnValidate) return false;
            if (executing) return false;

            if (connHost == null) return false;

            try
            {
                // Stays null when there are no input properties, so ExecuteInternal receives null
                // rather than an empty table. The table keeps the inputs' order, as ODBC and OLE DB
                // bind their ? placeholders by position.
                IDictionary parms = null;
                foreach (PropertyDescriptor pd in Properties)
                {
                    VDynamicPropertyDescriptor vdParm = pd as VDynamicPropertyDescriptor;
                    if (vdParm == null) continue;
                    if (!vdParm.IsInput) continue;

                    if (parms == null) parms = new System.Collections.Specialized.OrderedDictionary();
                    // Add throws on a duplicate key; two inputs with the same name would
                    // end up in the catch below and set newError.
                    parms.Add(vdParm.Name, vdParm.GetValue(this));
                }

                // executing is set before BeginInvoke so a validation arriving while the worker
                // runs is refused. The delegate is passed as the state so the callback can call
                // EndInvoke.
                if (async)
                {
                    CallExecuteInternal worker = new CallExecuteInternal(this.ExecuteInternal);

                    executing = true;
                    worker.BeginInvoke(parms, new AsyncCallback(ExecuteInternal_Done), worker);
                }
                else
                {
                    return ExecuteInternal(parms);
                }
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("DB", "Error executing DB request", ex);
                newError = true;
            }
            return false;
        }

        protected abstract bool ExecuteInternal(IDictionary parameters);

        /// <summary>
        /// Runs when the worker finishes. EndInvoke rethrows any exception from ExecuteInternal,
        /// which lands in the catch and sets newError; a clean run clears newError.
        /// </summary>
        private void ExecuteInternal_Done(IAsyncResult ar)
        {
            try
            {
                executing = false;
                CallExecuteInternal worker = (CallExecuteInternal)(ar.AsyncState);
                if (worker.EndInvoke(ar)) newData = true;
                newError = false;
            } catch (Exception ex) {
                Zalrafen.Kernel.VLog.Error("DB", "Error executing async DB request", ex);
                newError = true;
            }
        }

        /// <summary>
        /// Delegate used only to run ExecuteInternal through BeginInvoke and EndInvoke.
        /// </summary>
        private delegate bool CallExecuteInternal(IDictionary parameters);

		#endregion Database


		#region Descendants

        [BrowsableAttribute(false)]
		protected abstract CustomModelTypes _CanAdd { get; }

		/// <summary>
		/// Subclasses extend this set, as DBQuery does by OR-ing in its own groups.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.Invalidate | BGroup.AlwaysOnChange; } }

		#endregion Descendants


	}

	/// <summary>
	/// A query node: it keeps all rows returned by the host and maps one selected row onto the
	/// dynamic properties by name.
	/// </summary>
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[VToolBoxItem("Query", "Query", "Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design", ParentItem=typeof(DBCommand), BaseItem=typeof(DBCommand))]
	[ClassIcon("Icons.DatabaseQuery.png", "Zalrafen.Nodes.Design")]
	[Category("Data")]
	public class DBQuery : DBCommand
	{
		#region Values

		protected VInt32 _Behavior;

        protected VInt32 _MaxRows;
        protected VInt32 _Row;

        protected VBoolean _RowWrap;
        protected VInt32 _Rows;

        protected VDataSetProperty _DataSet;

		#endregion

		#region Members

		/// <summary>
		/// Holds the property tags read in Deserialize until OnDeserialization adds them to
		/// Properties.
		/// </summary>
		System.Collections.ArrayList _deser;



		// in Thread Variables
		System.Data.CommandBehavior behavior;
		/// <summary>
		/// Snapshots taken on Query validation so ExecuteInternal and FillProperties use fixed
		/// values rather than live properties.
		/// </summary>
		int maxRows;
		int rowIndex;
		bool rowWrap;
		/// <summary>
		/// Rows from the last completed run, looked up by property name. It is null before any
		/// result, or when the host returned null.
		/// </summary>
		Hashtable[] data;

		#endregion

		/// <summary>
		/// Adds Query, Input and Row to the base groups so row and limit changes also trigger
		/// validation.
		/// </summary>
		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.AlwaysOnChange | BGroup.Query | BGroup.Input | BGroup.Row ; } }

		#region Properties

		[DefaultValue(System.Data.CommandBehavior.Default)]
		[Category("DataBase")]
		public System.Data.CommandBehavior Behavior { get { return (System.Data.CommandBehavior)_Behavior.Value; } set { _Behavior.SetValue((int)value); } }

        [Category("DataBase")]
        [Sort(4)]
		[MinMax(1)]
        [DefaultValue(1)]
		public int MaxRows { get { return _MaxRows.Value; } set { _MaxRows.SetValue(value); } }

		[DefaultValue(0)]
		[Sort(4)]
        [Category("DataBase")]
		public int Row { get { return _Row.Value; } set { _Row.SetValue(value); } }

        [Category("DataBase")]
		[DefaultValue(false)]
		[Sort(5)]     
		public bool RowWrap { get { return _RowWrap.Value; } set { _RowWrap.SetValue(value); } }

		[VBindable(VBindableSupport.Get)]
		[Category("DataSet")]
		public int Rows { get { return _Rows.Value; } }

		[VBindable(VBindableSupport.Get)]
		[Category("DataSet")]
		public DBDataSet DataSet { get { return _DataSet.Value; } }

		#endregion

		/// <summary>
		/// MaxRows, Row and RowWrap are only in the Query group. Changing them re-snapshots and
		/// refills the properties from the stored rows, but re-executes nothing, since the base
		/// only executes on AlwaysOnChange or Input.
		/// </summary>
		public DBQuery(VSite site, string name) : base(site, name)
		{
			_Behavior = new VInt32(BGroup.AlwaysOnChange | BGroup.Query, this, (int)System.Data.CommandBehavior.Default); _Behavior.Favored = true;

			_MaxRows = new VInt32(BGroup.Query, this, 1);
            _Row = new VInt32(BGroup.Query, this, 0);
            _RowWrap = new VBoolean(BGroup.Query, this, false);

			_Rows = new VInt32(BGroup.Output, this, 0);
			_DataSet = new VDataSetProperty(BGroup.Output, this, DBDataSet.Empty);
		}

		#region IVComponent Methodes

		/// <summary>
		/// Writes each dynamic property as a true marker followed by its tag, and ends the list
		/// with false; Deserialize reads it back in the same form.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);

			const byte version = 2;

			serializer.WriteVersion(version);

			serializer.Write(this._Behavior);

			// dynamic properties!!
			foreach (PropertyDescriptor pd in Properties)
			{
				VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
				if (dpd == null) continue;

				serializer.Write(true);
				serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(dpd));
			}
			serializer.Write(false);

            serializer.Write(_MaxRows);
            serializer.Write(_Row);
            serializer.Write(_RowWrap);
            serializer.Write(_Rows);

            serializer.Write(_DataSet);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			byte version = deserializer.ReadVersion(2);

			this._Behavior = (VInt32)deserializer.ReadObject();

			// Reads a boolean before each tag and stops at the first false, mirroring the writer.
			_deser = new System.Collections.ArrayList();
			bool next = false;
			do
			{
				next = deserializer.ReadBoolean();
				if (next) _deser.Add(deserializer.ReadObject());
			} while (next);

            if (version >= 2)
            {
                this._MaxRows = (VInt32)deserializer.ReadObject();
                this._Row = (VInt32)deserializer.ReadObject();
                this._RowWrap = (VBoolean)deserializer.ReadObject();
                this._Rows = (VInt32)deserializer.ReadObject();

                this._DataSet = (VDataSetProperty)deserializer.ReadObject();
            }
            else
            {
                _MaxRows = new VInt32(BGroup.Query, this, 1);
                _Row = new VInt32(BGroup.Query, this, 0);
                _RowWrap = new VBoolean(BGroup.Query, this, false);
                _Rows = new VInt32(BGroup.Output, this, 0);
                _DataSet = new VDataSetProperty(BGroup.Output, this, DBDataSet.Empty);
            }
		}

		/// <summary>
		/// Runs the base first so _Error and the other fields exist, then recreates the dynamic
		/// properties and empties the tag list.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization (sender);

			// recreate dynamic properties!!
			foreach (VDynamicPropertyDescriptor.SerialisationTag pdtag in _deser)
				Properties.Add(pdtag.Create());
			_deser.Clear();
		}


		#endregion IVComponent Methodes


		#region IVComponent Methodes

		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Query) != 0)
			{
				behavior = this.Behavior;
				maxRows = this.MaxRows;
				rowIndex = _Row.Value;
				rowWrap = _RowWrap.Value;
				// Refills from the rows already held, before the base may record a new result.
				FillProperties(rowIndex, rowWrap);
			}

			groups = base.ValidateComponent2 (renderer, device, groups);

			// newData2 is only set by the base call just above, so this picks up a result in the
			// same validation it was announced in.
			if (this.newData2)
			{
				this.newData2 = false;

                // A new result reaches the data set and the outputs here, never from a background
                // run. Row count becomes 0 when the query returned no data (null).
                _DataSet.SetValue(new DBDataSet(data));
                FillProperties(rowIndex, rowWrap);
                _Rows.SetValue(data != null ? data.Length : 0);
			}

			return groups;
		}

		#endregion IVComponent Methodes


		#region Database

		/// <summary>
		/// No work to cancel: synchronous runs block, and an async run is guarded only by the
		/// executing flag.
		/// </summary>
		protected override void Cancel(bool byEvent)
		{
		}

		protected override bool ExecuteInternal (IDictionary parameters)
		{
            // Runs on the worker thread when Asynchron is on; it uses only the snapshot fields
            // behavior and maxRows, not the properties, and only keeps the rows for the next
            // validation.
            data = connHost.ExecuteQuery(dbCommand, parameters, behavior, maxRows);

			// Always returns true; exceptions from the host propagate to Execute or to the async
			// callback.
			return true;
		}


		/// <summary>
		/// Maps rowIndex into range when wrapping. With 5 rows, 7 becomes 2 and -2 becomes (5 + -2
		/// % 5) % 5 = 3; with no rows it becomes 0. Without wrapping, an out-of-range index sets
		/// every dynamic property to null.
		/// </summary>
		private bool FillProperties(int rowIndex, bool rowWrap)
		{
			if (rowWrap)
			{
				int cnt = data != null ? data.Length : 0;
				if (cnt == 0)
					rowIndex = 0;
				else
				{
					if (rowIndex >= 0)
						rowIndex = rowIndex % cnt;
					else
						rowIndex = (cnt + rowIndex % cnt) % cnt;
				}
			}


			// Every dynamic descriptor, not only outputs, receives the column of the same name. A
			// failure on one property is swallowed so the rest are still filled.
			foreach (PropertyDescriptor pd in Properties)
			{
				try
				{
					VDynamicPropertyDescriptor vdOut = pd as VDynamicPropertyDescriptor;
					if (vdOut == null) continue;

					object val = data != null && rowIndex >= 0 && rowIndex < data.Length ? data[rowIndex][vdOut.Name] : null;
					vdOut.SetValue(this, val);
				}
				catch
				{ }
			}


			// Makes the base ValidateComponent2 raise the Output group; after the post-base fill,
			// this waits until the next validation.
			newRow = true;
			return true;
		}

		#endregion Database

		/// <summary>
		/// Queries allow both user-added parameters and result columns.
		/// </summary>
		protected override CustomModelTypes _CanAdd { get { return CustomModelTypes.Input | CustomModelTypes.Output; } }
	}
}
