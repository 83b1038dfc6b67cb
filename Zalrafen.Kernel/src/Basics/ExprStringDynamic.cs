/*
 * Evaluates a user-written C# expression over string inputs held as dynamic properties and
 * publishes the string outcome as the bindable Result. Four inputs named A to D are created at
 * construction. A CM helper takes care of adding and deleting further items, and every
 * ICustomModel and ICustomModel3 member forwards to it. ValidateComponent2 captures the expression
 * and calls GetResource when group A is flagged. When A or B is flagged, it builds the argument
 * array with GetDynamicArguments, turns null entries into empty strings and invokes methodInfo
 * statically. Serialization writes the expression, the result and then CM's own state, and
 * OnDeserialization recreates the helper once reading is finished.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Design;
using System.ComponentModel;
using System.Runtime.Serialization;



using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;


using Zalrafen.Kernel.IO;
using Newtonsoft.Json.Linq;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Input.Devices;

namespace Zalrafen.Basics
{
	[Zalrafen.Kernel.MetaData]
    [Zalrafen.Kernel.CModel.PropertyBindingTransformer(typeof(string), typeof(VString), "A", "Result")]
    [Small]
	public class ExprStringDynamic : ExpressionBase, ITextEditorKeykordProvider, ICustomModel3
	{
        /// <summary>
        /// Target of all the explicit interface forwarding at the end of the class; it must be
        /// assigned before DefaultCategory is read.
        /// </summary>
        private CM cm;

        protected VString _Expression;
        #region Expression
        [VCategory("Expression")]
        [DefaultValue("A")]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [TextEditor(Kernel.CModel.VTextType.CSExpression, false)]
        public string Expression
        {
            get { return _Expression.Value; }
            set { _Expression.SetValue(value); }
        }
        #endregion

        protected VString _Result;

        [VBindable(VBindableSupport.Source)]
        [VCategory("Result")]
        public string Result
        {
            get { return _Result.Value; }
        }

        #region Constructors

        public ExprStringDynamic(VSite site, string name) 
            : base(site, name) 
        {
            // Created first because the Properties.Add calls below read
            // ((ICustomModel)this).DefaultCategory, which forwards to cm.
            cm = new CM(this);

            _Expression = new VString(BGroup.A, this, "A");
            // Starts as an empty string and belongs to groups a and b; ValidateComponent2 adds b
            // to its result when SetValue reports true.
            _Result = new VString(BGroup.a | BGroup.b, this, "");

            _Expression.Favored = true;


            // Each input is a VString in group B starting at "", so editing any of them triggers
            // re-evaluation without recompiling the expression.
            Properties.Add(new VDynamicPropertyDescriptor("A", ((ICustomModel)this).DefaultCategory, true, new VString(BGroup.B, this, ""), typeof(string)));
            Properties.Add(new VDynamicPropertyDescriptor("B", ((ICustomModel)this).DefaultCategory, true, new VString(BGroup.B, this, ""), typeof(string)));
            Properties.Add(new VDynamicPropertyDescriptor("C", ((ICustomModel)this).DefaultCategory, true, new VString(BGroup.B, this, ""), typeof(string)));
            Properties.Add(new VDynamicPropertyDescriptor("D", ((ICustomModel)this).DefaultCategory, true, new VString(BGroup.B, this, ""), typeof(string)));
        }
        #endregion
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_Expression);
            serializer.Write(_Result);
            // The helper's data follows the two value objects; Deserialize must consume them in
            // this same order.
            cm.Serialize(serializer, context);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Expression = (VString)deserializer.ReadObject();
            _Result = (VString)deserializer.ReadObject();
            // The static call receives this component and reads the helper's part of the stream;
            // the cm field itself is rebuilt later in OnDeserialization.
            CM.Deserialize(this, deserializer, context);
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // The helper is always replaced here, then given the sender cast to IDeserializer, or
            // null when the sender is not one.
            this.cm = new CM(this);
            this.cm.OnDeserialization(sender as IDeserializer);
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                lastExpr = _Expression.Value;
                GetResource(renderer);
            }

            // A change to the expression alone also re-invokes, so new code is run straight away
            // on the current input values.
            if ((groups & BGroup.B) != 0 || (groups & BGroup.A) != 0)
            {
                if (methodInfo != null)
                {
                    try
                    {                        
                        object[] args = GetDynamicArguments();

                        // A null array is passed on unchanged; only its null elements are
                        // rewritten.
                        if (args != null)
                        {
                            for (int i = 0; i < args.Length; i++)
                            {
                                // Inputs that are null become empty strings, so the expression
                                // never receives null: for example {"x", null} is invoked as {"x",
                                // ""}.
                                if (args[i] == null)
                                    args[i] = string.Empty;
                            }
                        }
                        
                        // A static call with a null target; a return value that is not a string
                        // makes the cast throw, and the catch below handles it.
                        if (_Result.SetValue((string)methodInfo.Invoke(null, args)))
                            groups |= BGroup.b;
                    }
                    catch (Exception ex)
                    {
                        // The inner exception carries the invoked method's own error when
                        // reflection wrapped it; the message is logged with VPopup.Never, and
                        // errorMessage is left untouched.
                        string INNER = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                        VLog.Error(this, string.Format(SR.E20844, INNER), VPopup.Never);
                    }
                }
            }

            return groups;
        }

        [Localizable(false)]
        public override string GetToolTip()
        {
            // Shows the stored error if there is one, else "<missing code>" when no method is
            // available, else "Ok", each after the last captured expression text.
            if (errorMessage != null)
            {
                return string.Format("{0}\n{1}", this.lastExpr, this.errorMessage);
            }
            else if (this.methodInfo == null)
                return string.Format("{0}\n{1}", this.lastExpr, "<missing code>");
            else
                return string.Format("{0}\n{1}", this.lastExpr, "Ok");
        }

        public override ExprParam Return
        {
            get { return new ExprParam(typeof(string)); }
        }

        public string[] Simple
        {
            get
            {
                List<string> r = new List<string>();
                // Names are taken from Properties at call time, keeping only
                // VDynamicPropertyDescriptor entries with IsInput set, so inputs added through cm
                // are included.
                foreach (System.ComponentModel.PropertyDescriptor i in Properties)
                {
                    VDynamicPropertyDescriptor pd = i as VDynamicPropertyDescriptor;
                    if (pd != null && pd.IsInput)
                        r.Add(pd.Name);
                }

                return r.ToArray();
            }
        }

        #region ICustomModel

        /// <summary>
        /// The explicit interface members from here on are plain pass-throughs to the same members
        /// on cm.
        /// </summary>
        CustomModelTypes ICustomModel.CanAdd
        {
            get { return ((ICustomModel)cm).CanAdd; }
        }

        CustomModelTypes ICustomModel.CanDelete
        {
            get { return ((ICustomModel)cm).CanDelete; }
        }

        object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
        {
            return ((ICustomModel)cm).GetDeleteItems(forType);
        }

        object[] ICustomModel.GetAddItems(CustomModelTypes forType)
        {
            return ((ICustomModel)cm).GetAddItems(forType);
        }

        bool ICustomModel.DeleteItem(object item)
        {
            return ((ICustomModel)cm).DeleteItem(item);
        }

        string ICustomModel.DefaultCategory
        {
            get { return ((ICustomModel)cm).DefaultCategory; }
        }

        bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
        {
            return ((ICustomModel)cm).AddItem(item, name, cat, out newInput, out newOutput);
        }

        string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
        {
            return ((ICustomModel3)cm).GetAddLabel(out addTypes);
        }

        object ICustomModel3.GetItem(IMember m)
        {
            return ((ICustomModel3)cm).GetItem(m);
        }


        #endregion
    }
}
