/*
 * Defines the abstract base for a database command component: it holds a database resource,
 * command text, an execution mode and an async flag, and turns dynamic input properties into an
 * ordered parameter table that a derived class's ExecuteInternal runs. Validation drives the work:
 * when group A is invalid it cancels pending work, resolves the connection host, prepares the
 * provider command and may execute. Results and failures are recorded as flags and become queued
 * Data and Error events on a later validation pass. As a script source it lets the editor change
 * the command text and declare typed parameters, which Commit turns back into dynamic properties.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Script;
using System.Collections.Generic;

namespace Zalrafen.Data
{
   #region DBCommand
   [CustomVerbs("Zalrafen.Designer.Wizards.DBCommandCV, Zalrafen.Designer", typeof(ICustomVerbs))]

   [MetaData]
   public abstract class DBCommand : DBBase, IValueGenerator, IScriptSource
   {
      #region Properties

      [VBindable(Substitutable = true)]
      [VCategory("DataBase")]
      [Sort(1, 0)]
      public VResDatabase Database
      {
         get { return (VResDatabase)this._Database.Value; }
         set { this._Database.Value = value; }
      }
      protected VResourceProperty _Database;

      [DefaultValue("")]
      [VCategory("Command")]
      [Sort(2, 0)]
      public string Command
      {
         get { return this._Command.Value; }
         set { this._Command.SetValue(value); }
      }
      protected VString _Command;

      [DefaultValue(DBExecMode.OnRequestOnly)]
      [VCategory("DataBase")]
      [Sort(3, 0)]
      public DBExecMode ExecMode
      {
         get { return (DBExecMode)this._ExecMode.Value; }
         // The mode is kept as its integer value in a VInt32 and cast back to DBExecMode on read.
         set { this._ExecMode.SetValue((int)value); }
      }
      protected VInt32 _ExecMode;

      [DefaultValue(true)]
      [VCategory("DataBase")]
      [Sort(5, 0)]
      public bool ASync
      {
         get { return this._ASync.Value; }
         set { this._ASync.SetValue(value); }
      }
      protected VBoolean _ASync;

      /// <summary>
      /// Data and Error are queued by ValidateComponent2 from the newData and newError flags, not
      /// raised directly by the execution code.
      /// </summary>
      private VStaticEvent _Data;

      private VStaticEvent _Error;

      /// <summary>
      /// Exposes a callable Execute method that is routed to OnExecute.
      /// </summary>
      private VStaticMethod _Execute;

      #endregion

      #region Variables

      /// <summary>
      /// Null whenever the database is missing or invalid, and in that case Execute does nothing
      /// and returns false.
      /// </summary>
      protected DBConnectionHost connHost;
      /// <summary>
      /// The previous command object is handed back to GetDBCommand on each revalidation of group
      /// A, so the host receives the old instance along with the new text.
      /// </summary>
      protected Component dbCommand;
      /// <summary>
      /// Set by the synchronous path, by OnExecute or by the async completion callback, and
      /// consumed and cleared in ValidateComponent2.
      /// </summary>
      private bool newData;
      private bool newError;

      /// <summary>
      /// Set whenever a Data event is queued and never cleared in this class, so derived classes
      /// can read it after new results.
      /// </summary>
      protected bool newData2;

      /// <summary>
      /// A snapshot of ASync taken during validation; Execute reads this snapshot, so a changed
      /// ASync value only applies after group A is revalidated.
      /// </summary>
      private bool isAsync;

      /// <summary>
      /// Protected, so a derived class can set it to request group z without a Data event.
      /// </summary>
      protected bool newRow;

      /// <summary>
      /// True only while an asynchronous run is pending; the synchronous path never sets it.
      /// </summary>
      private bool executing;

      /// <summary>
      /// Editor state handed over by Commit, returned for StateCode requests and serialized with
      /// the component.
      /// </summary>
      private string stateSourceCode;

      #endregion

      #region Constructors

      public DBCommand(VSite site, string name) : base(site, name)
      {
         // The four settings are created in group A, so changing any of them invalidates A and
         // makes ValidateComponent2 re-prepare the command.
         this._ExecMode = new VInt32(BGroup.A, this, 0);
         this._ExecMode.Favored = true;
         this._Database = new VResourceProperty(BGroup.A, this, typeof(VResDatabase));
         this._Database.Favored = true;
         this._Command = new VString(BGroup.A, this, "");
         this._Command.Favored = true;
         this._ASync = new VBoolean(BGroup.A, this, true);

         _Execute = new VStaticMethod(BGroup.A, this, "Execute", "OnExecute", true);
         // Both events live in group z, the group ValidateComponent2 adds whenever it queues one
         // of them.
         _Data = new VStaticEvent(BGroup.z, this, "Data", "Events");
         _Error = new VStaticEvent(BGroup.z, this, "Error", "Events");
      }

      #endregion

      #region OnMethods

      protected override BGroup InputGroups
      {
         get
         {
            return BGroup.A | BGroup.Z;
         }
      }

      [ManagedIcon("AppIcons.Misc.Control_Next")]
      protected void OnExecute(object sender, System.EventArgs e)
      {
         if (Execute(true))
            this.newData = true;
      }

      #endregion

      #region Serialize

      protected override void Serialize(ISerializer serializer, StreamingContext context)
      {
         base.Serialize(serializer, context);

         // Fields must be written in exactly the order Deserialize reads them back under version
         // 3.
         serializer.WriteVersion((byte)3);
         serializer.Write(this._ExecMode);
         serializer.Write(this._Database);
         serializer.Write(this._Command);
         serializer.Write(this._ASync);
         serializer.Write(this._Data);
         serializer.Write(this._Error);
         serializer.Write(this.stateSourceCode);
      }

      protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
      {
         base.Deserialize(deserializer, context);

         deserializer.ReadVersion(3);
         this._ExecMode = (VInt32)deserializer.ReadObject();
         this._Database = (VResourceProperty)deserializer.ReadObject();
         this._Command = (VString)deserializer.ReadObject();
         this._ASync = (VBoolean)deserializer.ReadObject();
         this._Data = (VStaticEvent)deserializer.ReadObject();
         this._Error = (VStaticEvent)deserializer.ReadObject();
         this.stateSourceCode = deserializer.ReadString();
      }

      #endregion

      /// <summary>
      /// Runs the command when its setup or outputs changed, then turns pending result and error
      /// flags into queued events and adds group z before handing off to the base class.
      /// </summary>
      protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
      {
         bool hasChanged = false;

         if ((groups & BGroup.A) != 0)
         {
            this.isAsync = this._ASync.Value;

            // Any earlier command is cancelled before the connection host and command object are
            // replaced.
            this.Cancel(false);

            var db = this.Database;
            this.connHost = ((db != null) && (db.IsValid)) ? this.Database.DBConnectionHost : null;

            if (this.connHost != null)
            {
               // The host is only asked for a command when it exists; otherwise dbCommand keeps
               // its old value, but Execute ignores it because connHost is null.
               this.dbCommand = this.connHost.GetDBCommand(this.dbCommand, this.Command, 0, null);
            }
            hasChanged = true;
         }
         // Outputs are created in groups D|d, so writing a result also reaches this branch and
         // asks for another execution, subject to ExecMode and the executing guard.
         if ((groups & BGroup.D) != 0)
         {
            hasChanged = true;
         }
         // Example: with ExecMode OnRequestOnly, a change to Command sets hasChanged, but
         // Execute(false) returns false at its first check, so no Data event fires until OnExecute
         // runs.
         if (hasChanged && Execute(false))
         {
            this.newData = true;
         }

         // A flag set by the completion callback on another thread is picked up here on the next
         // validation, which queues Data and marks newRow.
         if (this.newData)
         {
            groups |= BGroup.z;
            this.newData = false;
            this.newData2 = true;

            this._Data.EnqueueFire(System.EventArgs.Empty, 0);

            this.newRow = true;
         }

         if (this.newError)
         {
            groups |= BGroup.z;
            this.newError = false;

            this._Error.EnqueueFire(System.EventArgs.Empty, 0);
         }

         // newData already sets newRow and adds z, so this branch only adds something when a
         // derived class set newRow by itself.
         if (this.newRow)
         {
            groups |= BGroup.z;
            this.newRow = false;
         }

         return base.ValidateComponent2(renderer, device, groups);
      }

      protected abstract void Cancel(bool byEvent);

      /// <summary>
      /// Returns true only when a synchronous ExecuteInternal returns true; the mode check, the
      /// executing guard, a missing host, an async start and any exception all return false.
      /// </summary>
      protected virtual bool Execute(bool byEvent)
      {
         if (!byEvent && this.ExecMode == DBExecMode.OnRequestOnly)
            return false;

         // While an asynchronous run is pending, new requests are dropped rather than queued.
         if (this.executing)
            return false;

         if (this.connHost != null)
         {
            try
            {
               // Stays null when there are no input parameters, so ExecuteInternal must handle a
               // null table. A duplicate input name makes Add throw, which lands in the catch as
               // an error. The table keeps the inputs' order, as ODBC and OLE DB bind their ?
               // placeholders by position.
               IDictionary parameters = null;
               foreach (PropertyDescriptor prop in this.Properties)
               {
                  if (prop is VDynamicPropertyDescriptor p && p.IsInput)
                  {
                     if (parameters == null)
                        parameters = new System.Collections.Specialized.OrderedDictionary();

                     parameters.Add(p.Name, p.GetValue(this));
                  }
               }

               if (this.isAsync)
               {
                  var del = new CallExecuteInternal(ExecuteInternal);
                  // The flag is set before BeginInvoke and the delegate is passed as state so the
                  // callback can call EndInvoke on the same instance.
                  this.executing = true;
                  del.BeginInvoke(parameters, new AsyncCallback(ExecuteInternal_Done), del);
                  return false;
               }
               else
               {
                  return ExecuteInternal(parameters);
               }
            }
            catch (System.Exception exp)
            {
               // Failures in building parameters or in a synchronous run are logged and become an
               // Error event on the next validation.
               VLog.Error(this, SR.E20803, exp, VPopup.Never);
               this.newError = true;
            }
         }

         return false;
      }

      /// <summary>
      /// Returning true adds the output templates in ScriptItemTemplates.
      /// </summary>
      protected virtual bool HasOutputs
      {
         get
         {
            return false;
         }
      }

      protected abstract bool ExecuteInternal(IDictionary parameters);

      /// <summary>
      /// Runs when the asynchronous call finishes; executing is cleared first so a later Execute is
      /// accepted even if EndInvoke rethrows the exception from ExecuteInternal, which is then
      /// logged and flagged as an error.
      /// </summary>
      private void ExecuteInternal_Done(IAsyncResult ar)
      {
         try
         {
            this.executing = false;
            var del = (CallExecuteInternal)ar.AsyncState;
            if (del.EndInvoke(ar))
               this.newData = true;

            // A successful completion clears a pending error flag that has not yet been turned
            // into an event.
            this.newError = false;
         }
         catch (System.Exception exp)
         {
            VLog.Error(this, SR.E20804, exp, VPopup.Never);
            this.newError = true;
         }
      }

      private delegate bool CallExecuteInternal(IDictionary parameters);

      #region IScriptSource Members

      /// <summary>
      /// Defaults to SQL and switches to MSSQL only when the host type is DBType.SQL; any exception
      /// while resolving the host is swallowed and leaves SQL.
      /// </summary>
      ScriptLanguage IScriptSource.Language
      {
         get
         {
            ScriptLanguage sl = ScriptLanguage.SQL;

            try
            {
               if ((this.Database != null) && (this.Database.IsValid))
               {
                  if (this.Database.DBConnectionHost.Type == DBType.SQL)
                     sl = ScriptLanguage.MSSQL;
               }
            }
            catch
            {
            }

            return sl;
         }
      }

      string IScriptSource.Title
      {
         get
         {
            return this.Name;
         }
      }

      ScriptItemTemplate[] IScriptSource.ScriptItemTemplates
      {
         get
         {
            // The five input types are always offered; the output templates reuse their names and
            // shortcut keys, and only the INPUT or OUTPUT item differs.
            var list = new List<ScriptItemTemplate>();

            // always available types...
            list.Add(new ScriptItemTemplate("Float", (System.Windows.Forms.Keys.F | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift), "Float", ScriptPropertyItem.INPUT(typeof(float))));
            list.Add(new ScriptItemTemplate("Double", (System.Windows.Forms.Keys.D | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift), "Double", ScriptPropertyItem.INPUT(typeof(double))));

            list.Add(new ScriptItemTemplate("Integer", (System.Windows.Forms.Keys.I | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift), "Int", ScriptPropertyItem.INPUT(typeof(int))));
            list.Add(new ScriptItemTemplate("Boolean", (System.Windows.Forms.Keys.B | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift), "Bool", ScriptPropertyItem.INPUT(typeof(bool))));
            list.Add(new ScriptItemTemplate("String", (System.Windows.Forms.Keys.S | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift), "String", ScriptPropertyItem.INPUT(typeof(string))));

            if (HasOutputs)
            {
               list.Add(new ScriptItemTemplate("Float", (System.Windows.Forms.Keys.F | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift), "Float", ScriptPropertyItem.OUTPUT(typeof(float))));
               list.Add(new ScriptItemTemplate("Double", (System.Windows.Forms.Keys.D | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift), "Double", ScriptPropertyItem.OUTPUT(typeof(double))));

               list.Add(new ScriptItemTemplate("Integer", (System.Windows.Forms.Keys.I | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift), "Int", ScriptPropertyItem.OUTPUT(typeof(int))));
               list.Add(new ScriptItemTemplate("Boolean", (System.Windows.Forms.Keys.B | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift), "Bool", ScriptPropertyItem.OUTPUT(typeof(bool))));
               list.Add(new ScriptItemTemplate("String", (System.Windows.Forms.Keys.S | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift), "String", ScriptPropertyItem.OUTPUT(typeof(string))));
            }

            return list.ToArray();
         }
      }

      string IScriptSource.ScriptItemFormat
      {
         get
         {
            // For MSSQL an item named Id is formatted as @Id; other languages get null.
            if (((IScriptSource)this).Language != ScriptLanguage.MSSQL) return null;

            return "@{0}";
         }
      }

      /// <summary>
      /// A property that is both input and output yields two items; each is tagged with its
      /// descriptor so Commit can recognise existing properties.
      /// </summary>
      ScriptItem[] IScriptSource.ScriptItems
      {
         get
         {
            var list = new List<ScriptItem>();

            foreach (PropertyDescriptor prop in this.Properties)
            {
               if (prop is VDynamicPropertyDescriptor p)
               {
                  if (p.IsInput)
                  {
                     list.Add(new ScriptPropertyItem(p.Name, p.Category, false, p.PropertyType) { Tag = p });
                  }
                  if (p.IsOutput)
                  {
                     list.Add(new ScriptPropertyItem(p.Name, p.Category, true, p.PropertyType) { Tag = p });
                  }
               }
            }

            return list.ToArray();
         }
      }

      string IScriptSource.GetBaseClassSourceCode(ScriptItem[] scriptItems)
      {
         return null;
      }

      string IScriptSource.GenerateSourceTemplate()
      {
         return "";
      }

      ScriptReference[] IScriptSource.References
      {
         get
         {
            return null;
         }
      }

      string IScriptSource.GetSource(ScriptSourceType sourceType, out bool isReadOnly)
      {
         // The command text is reported read-only while Command has a binding.
         isReadOnly = this._Command.Binding != null;

         // StateCode gets back the editor state kept with Commit; every other source type gets
         // the command text itself.
         if (sourceType == ScriptSourceType.StateCode)
            return this.stateSourceCode;
         else
            return this._Command.Value;
      }

      System.CodeDom.Compiler.CompilerResults IScriptSource.TestCompile(string sourceCode, ScriptReference[] references, ScriptItem[] scriptItems, UriManager uriManager)
      {
         return null;
      }

      /// <summary>
      /// Stores the text and editor state, then rebuilds the dynamic properties: every existing one
      /// starts as a removal candidate, tagged items keep theirs, untagged property items add new
      /// ones, and leftover candidates are disposed and removed.
      /// </summary>
      void IScriptSource.Commit(string sourceCode, string stateSourceCode, ScriptReference[] references, ScriptItem[] scriptItems)
      {
         this._Command.SetValue(sourceCode);
         this.stateSourceCode = stateSourceCode;

         var verbsToRemove = new System.Collections.ArrayList();

         foreach (PropertyDescriptor property in this.Properties)
         {
            if (property is VDynamicPropertyDescriptor)
            {
               verbsToRemove.Add(property);
            }
         }

         foreach (var si in scriptItems)
         {
            if (si is ScriptNamedItem ni)
            {
               if (ni.Tag != null)
               {
                  if (ni.Tag is VDynamicPropertyDescriptor p)
                  {
                     if ((ni.Name != p.Name) || (ni.Category != p.Category))
                     {
                        // The replacement shares the old VProperty, so its value and direction are
                        // kept; inserting after the old entry and then removing it keeps the
                        // position, e.g. old at 2, insert at 3, remove 2, new at 2.
                        VDynamicPropertyDescriptor no = new VDynamicPropertyDescriptor(ni.Name, ni.Category, p.IsInput, p.VProperty, p.PropertyType);
                        var indexN = this.Properties.IndexOf(p);
                        this.Properties.Insert(indexN + 1, no);
                        this.Properties.RemoveAt(indexN);
                     }
                  }
                  // Taking the tagged descriptor off the list keeps it, or after a rename its
                  // replaced copy, from being disposed below.
                  verbsToRemove.Remove(ni.Tag);
               }
               else if (ni is ScriptPropertyItem pi)
               {
                  // New properties get default values, and an item of any type other than these
                  // five adds no property.
                  var isInput = ((ScriptPropertyItem)ni).IsInput;
                  if(pi.PropertyType == typeof(float))
                  {
                     // Input parameters live in group A so editing them invalidates A and re-runs
                     // the command; outputs use D|d so writing a result revalidates through the D
                     // branch instead.
                     Properties.Add(
                        new VDynamicPropertyDescriptor(
                           ((ScriptPropertyItem)ni).Name,
                           ((ScriptPropertyItem)ni).Category,
                           isInput,
                           new VSingle((isInput ? (BGroup.A) : (BGroup.D | BGroup.d)), this, 0.0f),
                           typeof(float)));
                  }
                  if (pi.PropertyType == typeof(double))
                  {
                     Properties.Add(
                        new VDynamicPropertyDescriptor(
                           ((ScriptPropertyItem)ni).Name,
                           ((ScriptPropertyItem)ni).Category,
                           isInput,
                           new VDouble((isInput ? (BGroup.A) : (BGroup.D | BGroup.d)), this, 0.0),
                           typeof(double)));
                  }
                  else if (pi.PropertyType == typeof(int))
                  {
                     Properties.Add(
                        new VDynamicPropertyDescriptor(
                           ((ScriptPropertyItem)ni).Name,
                           ((ScriptPropertyItem)ni).Category,
                           isInput,
                           new VInt32((isInput ? (BGroup.A) : (BGroup.D | BGroup.d)), this, 0),
                           typeof(int)));
                  }
                  else if (pi.PropertyType == typeof(bool))
                  {
                     Properties.Add(
                        new VDynamicPropertyDescriptor(
                           ((ScriptPropertyItem)ni).Name,
                           ((ScriptPropertyItem)ni).Category,
                           isInput,
                           new VBoolean((isInput ? (BGroup.A) : (BGroup.D | BGroup.d)), this, false),
                           typeof(bool)));
                  }
                  else if (pi.PropertyType == typeof(string))
                  {
                     Properties.Add(
                        new VDynamicPropertyDescriptor(
                           ((ScriptPropertyItem)ni).Name,
                           ((ScriptPropertyItem)ni).Category,
                           isInput,
                           new VString((isInput ? (BGroup.A) : (BGroup.D | BGroup.d)), this, (string)null),
                           typeof(string)));
                  }
               }
            }
         }

         foreach (var o in verbsToRemove)
         {
            if (o is VDynamicPropertyDescriptor d)
            {
               // The value object is disposed before the descriptor is taken out of Properties.
               d.VProperty.Dispose();
               VComponent.SaveRemoveProperty(this.Properties, d);
            }
         }

         verbsToRemove.Clear();

         // Invalidating A makes the next validation re-prepare the command with the new text and
         // parameters.
         this.Invalidate(BGroup.A);
      }

      #endregion
   }
   #endregion
}
