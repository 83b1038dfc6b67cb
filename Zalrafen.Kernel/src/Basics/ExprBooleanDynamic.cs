/*
 * Evaluates a C# boolean expression over the dynamic integer inputs A to D. It publishes the value
 * as Result and queues a True or False event. When group A changes, the expression text is
 * recorded and GetResource is called, after which methodInfo holds the compiled method if one
 * exists. When group A or B changes, the current arguments and expression are compared against a
 * cloned snapshot from the last run, and the method is invoked only on a difference. All
 * custom-model interface members forward to the CM instance held in cm, which is created first in
 * the constructor and rebuilt after deserialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using System.CodeDom.Compiler;
using System.Drawing.Design;
using Zalrafen.Utilities;

namespace Zalrafen.Basics
{
    /// <summary>
    /// This component allows logical comparisons between values, based on C# syntax.
    /// <code title="Example">
    /// A &lt; (B * Sin(Time)) / (C % 2)
    /// </code>
    /// </summary>
	[MetaData]
    [Small]
    [PropertyBindingTransformer(typeof(bool), typeof(bool), "A", "Result")]
	public class ExprBooleanDynamic : ExpressionBase, ITextEditorKeykordProvider, ICustomModel3, ICustomModel
	{
		/// <summary>
		/// Target of every ICustomModel and ICustomModel3 call below, so it must be non-null before
		/// any of them or the constructor's DefaultCategory lookups run.
		/// </summary>
		private CM cm;
		protected VString _Expression;
		protected VBoolean _Result;

		private VStaticEvent _True;
		private VStaticEvent _False;

		/// <summary>
		/// Snapshot of the arguments from the last invocation, with ICloneable values cloned; null
		/// until the first evaluation.
		/// </summary>
		private object[] lastDynArgs;
		/// <summary>
		/// Expression text used for the last invocation; because it starts null, the first
		/// validation with a compiled method always evaluates.
		/// </summary>
		private string lastLocalExpr;


		public ExprBooleanDynamic(VSite site, string name)
			: base(site, name)
		{
            // Created before the property descriptors below, which read DefaultCategory through
            // cm.
            cm = new CM(this);
            // Default expression compares input A against zero, so a fresh component yields false
            // until A is set.
            _Expression		= new VString(BGroup.A, this, "A!=0");
			_Result			= new VBoolean(BGroup.a | BGroup.b, this, false);

			_True			= new VStaticEvent(BGroup.b, this, "True", "Result");
			_False			= new VStaticEvent(BGroup.b, this, "False", "Result");


            _Expression.Favored = true;

			// Each of A, B, C and D is an Int32 value in group B starting at 0, so changing any of
			// them triggers re-evaluation but not recompilation.
			Properties.Add(new VDynamicPropertyDescriptor("A", ((ICustomModel)this).DefaultCategory, true, new VInt32(BGroup.B, this, 0), typeof(int)));
			Properties.Add(new VDynamicPropertyDescriptor("B", ((ICustomModel)this).DefaultCategory, true, new VInt32(BGroup.B, this, 0), typeof(int)));
			Properties.Add(new VDynamicPropertyDescriptor("C", ((ICustomModel)this).DefaultCategory, true, new VInt32(BGroup.B, this, 0), typeof(int)));
			Properties.Add(new VDynamicPropertyDescriptor("D", ((ICustomModel)this).DefaultCategory, true, new VInt32(BGroup.B, this, 0), typeof(int)));
		}

		/// <summary>
		/// Writes base state, version 1, the expression, result and both events, then cm's state;
		/// Deserialize must read them back in this same order.
		/// </summary>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_Expression);
			serializer.Write(_Result);

			serializer.Write(_True);
			serializer.Write(_False);

            cm.Serialize(serializer, context);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			var version = deserializer.ReadVersion(1);

			// Read order mirrors Serialize: expression, result, True, then False.
			_Expression = (VString)deserializer.ReadObject();
			_Result = (VBoolean)deserializer.ReadObject();

			_True	= (VStaticEvent)deserializer.ReadObject();
			_False	= (VStaticEvent)deserializer.ReadObject();

            // Static call; the cm field is replaced afterwards in OnDeserialization.
            CM.Deserialize(this, deserializer, context);
		}

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // new member, need reconstruction on deserialization
            cm = new CM(this);
            // The sender is passed only if it is an IDeserializer, otherwise null.
            cm.OnDeserialization(sender as IDeserializer);

            // invisible change: Result was IN and OUT previously (to allow binding back), 
            // use of bindable attribute is now sufficient to allow the behavior...
            _Result.SetBGroup(BGroup.a | BGroup.b);
        }

		#region Properties

		/// <summary>
		/// Expression that will be executed with the given Variables
		/// </summary>
        [VCategory("Expression")]
        [System.ComponentModel.DefaultValue("A")]
        [TextEditor(VTextType.CSExpression, false)]
        [System.ComponentModel.Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public string Expression
		{
			get { return _Expression.Value; }
			set { _Expression.SetValue(value); }
		}


		/// <summary>
		/// Output (result of expression). Your Line will be blue if the expression could be compiled successfully.
		/// </summary>
        [VCategory("Result")]
        [VBindable(VBindableSupport.Source)] 
		public bool Result { get { return _Result.Value; } }


		#endregion

		/// <summary>
		/// Group A means the expression text changed, and group B means an input value changed.
		/// Group b is added to the returned set only when Result actually changes.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // lastExpr must be set before GetResource so that the later comparison with
                // lastLocalExpr sees the new text.
                this.lastExpr = this._Expression.Value;
                GetResource(renderer);
            }

			if ((groups & BGroup.B) != 0 || (groups & BGroup.A) != 0)
			{
				// Without a compiled method nothing is evaluated, Result keeps its previous value
				// and no event fires.
				if(methodInfo != null)
				{
					try
					{
						// Exceptions from collecting arguments, from the invocation or from the
						// bool cast all land in the catch below.
						var dynArgs = GetDynamicArguments();
                        bool sameInput = true;

                        // check input
                        if (lastDynArgs == null || dynArgs.Length != lastDynArgs.Length)
                        {
                            // length wrong
                            sameInput = false;
                        }
                        // Arguments are compared element by element and the loop stops at the
                        // first mismatch. For example, if A stays 3 and B goes from 1 to 2, the
                        // mismatch at index 1 forces evaluation, while unchanged arguments and
                        // text mean no invocation and no event.
                        if (sameInput)
                        {
                            for (int i = 0; i < dynArgs.Length; i++)
                            {
                                // A null slot matches only a null slot; arrays are compared with
                                // ArrayEqualsPrimitive and all other values with Equals.
                                if (dynArgs[i] == null)
                                    sameInput = lastDynArgs[i] == null;
                                else if (dynArgs[i].GetType().IsArray)
                                    sameInput = VArray<object>.ArrayEqualsPrimitive(dynArgs[i], lastDynArgs[i]);
                                else
                                    sameInput = dynArgs[i].Equals(lastDynArgs[i]);

                                if (!sameInput)
                                {
                                    break;
                                }
                            }
                        }

                        // check compiled expression
                        if (!lastExpr.Equals(lastLocalExpr))
                        {
                            // A changed expression forces evaluation even when every argument
                            // matches.
                            sameInput = false;
                            lastLocalExpr = lastExpr; // store local expression
                        }

                        // fire
                        if (!sameInput)
                        {
                            // The snapshot array is reused when its length fits and reallocated
                            // otherwise.
                            if (lastDynArgs == null || lastDynArgs.Length != dynArgs.Length)
                                lastDynArgs = new object[dynArgs.Length];

                            // Cloning means an array mutated in place by its owner still differs
                            // from the snapshot on the next pass.
                            for (int i = 0; i < dynArgs.Length; i++)
                            {
                                // make clone so changes do not affect compare
                                if (dynArgs[i] is System.ICloneable)
                                    lastDynArgs[i] = ((ICloneable)dynArgs[i]).Clone();
                                else
                                    lastDynArgs[i] = dynArgs[i];
                            }

                            // The method is invoked as static; a reflection call wraps thrown
                            // exceptions in an outer exception, which is why the handler prefers
                            // InnerException.
                            var result = (bool)methodInfo.Invoke(null, dynArgs);
                            // SetValue's return value, when true, adds output group b; the events
                            // below fire on every evaluation, even when Result is unchanged.
                            if(this._Result.SetValue(result))
                            {
                                groups |= BGroup.b;
                            }
                            // Exactly one of True or False is queued per evaluation, matching the
                            // computed value.
                            if(result)
                                _True.EnqueueFire(EventArgs.Empty);
                            else
                                _False.EnqueueFire(EventArgs.Empty);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the inner message when one exists, otherwise the outer message,
                        // with VPopup.Never passed to the log call.
                        var inner = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                        VLog.Error(this, string.Format(global::SR.E20845, inner), VPopup.Never);
                    }
				}
			}

			return groups;
		}

		/// <summary>
		/// Shows the last expression text followed on a new line by the status. An error message
		/// takes precedence, then "&lt;missing code&gt;" when nothing compiled, otherwise "Ok".
		/// </summary>
		[Localizable(false)]
		public override string GetToolTip()
		{
			if(errorMessage != null)
				return string.Format("{0}\n{1}", lastExpr, errorMessage);
			if(methodInfo == null)
				return string.Format("{0}\n{1}", lastExpr, "<missing code>");
			return string.Format("{0}\n{1}", lastExpr, "Ok");
		}

			
		/// <summary>
		/// Declares bool as the expression's return type; a new ExprParam is built on every read.
		/// </summary>
		public override ExprParam Return
		{
			get { return new ExprParam(typeof(bool)); }
		}

		/// <summary>
		/// Names of the dynamic property descriptors whose IsInput is true, in the order they
		/// appear in Properties; descriptors of other types are skipped.
		/// </summary>
		public string[] Simple
		{
			get
			{
				var result = new List<string>();
				foreach (PropertyDescriptor pd in this.Properties)
				{
					var vpd = pd as VDynamicPropertyDescriptor;
					if (vpd != null && vpd.IsInput)
						result.Add(vpd.Name);
				}
				return result.ToArray();
			}
		}

        #region ICustomModel

        /// <summary>
        /// Every member in this region casts cm to the interface and forwards the call unchanged.
        /// </summary>
        CustomModelTypes ICustomModel.CanAdd { get { return ((ICustomModel)cm).CanAdd; } }
        CustomModelTypes ICustomModel.CanDelete { get { return ((ICustomModel)cm).CanDelete; } }
        object[] ICustomModel.GetDeleteItems(CustomModelTypes forType) { return ((ICustomModel)cm).GetDeleteItems(forType); }
        object[] ICustomModel.GetAddItems(CustomModelTypes forType) { return ((ICustomModel)cm).GetAddItems(forType); }
        bool ICustomModel.DeleteItem(object item) { return ((ICustomModel)cm).DeleteItem(item); }

        string ICustomModel.DefaultCategory { get { return ((ICustomModel)cm).DefaultCategory; } }
        bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput) { return ((ICustomModel)cm).AddItem(item, name, cat, out newInput, out newOutput); }

        string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes) { return ((ICustomModel3)cm).GetAddLabel(out addTypes); }
        object ICustomModel3.GetItem(IMember m) { return ((ICustomModel3)cm).GetItem(m); }

        #endregion
    }
}
