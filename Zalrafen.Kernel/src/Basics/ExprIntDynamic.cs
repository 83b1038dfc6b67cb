/*
 * Evaluates a user-written C# expression whose integer inputs are dynamic properties held in the
 * Properties collection rather than fixed fields, and publishes the int outcome as Result. Four
 * inputs named A to D are created at construction, and a CM helper manages adding and deleting
 * further items through the ICustomModel and ICustomModel3 members, all of which forward to it.
 * ValidateComponent2 captures the expression and calls GetResource when group A is flagged. When A
 * or B is flagged, it invokes methodInfo with the array from GetDynamicArguments. Persistence
 * writes the expression and result, then lets CM write its own state; OnDeserialization rebuilds
 * the helper afterwards.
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
    [Zalrafen.Kernel.CModel.PropertyBindingTransformer(typeof(int), typeof(VInt32), "A", "Result")]
    [Small]
	public class ExprIntDynamic : ExpressionBase, ITextEditorKeykordProvider, ICustomModel3
	{
        /// <summary>
        /// Every ICustomModel and ICustomModel3 member of this class forwards to this object, so it
        /// must exist before any of them is used.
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

        protected VInt32 _Result;

        [VBindable(VBindableSupport.Source)]
        [VCategory("Result")]
        public int Result
        {
            get { return _Result.Value; }
        }

        #region Constructors

        public ExprIntDynamic(VSite site, string name) 
            : base(site, name) 
        {
            // It must be created before the Properties.Add calls below, because
            // ((ICustomModel)this).DefaultCategory forwards to cm and would hit a null field
            // otherwise.
            cm = new CM(this);

            _Expression = new VString(BGroup.A, this, "A");
            // Unlike the fixed-argument variant, Result is placed in both the a and b groups.
            _Result = new VInt32(BGroup.a|BGroup.b, this, 0);
            

            _Expression.Favored = true;

            // Each input is a VInt32 in group B, so changing any of them makes ValidateComponent2
            // re-invoke the method. These descriptors are what Simple later enumerates.
            Properties.Add(new VDynamicPropertyDescriptor("A", ((ICustomModel)this).DefaultCategory, true, new VInt32(BGroup.B, this, 0), typeof(int)));
            Properties.Add(new VDynamicPropertyDescriptor("B", ((ICustomModel)this).DefaultCategory, true, new VInt32(BGroup.B, this, 0), typeof(int)));
            Properties.Add(new VDynamicPropertyDescriptor("C", ((ICustomModel)this).DefaultCategory, true, new VInt32(BGroup.B, this, 0), typeof(int)));
            Properties.Add(new VDynamicPropertyDescriptor("D", ((ICustomModel)this).DefaultCategory, true, new VInt32(BGroup.B, this, 0), typeof(int)));
        }
        #endregion
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(_Expression);
            serializer.Write(_Result);
            // CM writes its part after the two value objects, and Deserialize reads in the same
            // order, so the sequence here cannot change on its own.
            cm.Serialize(serializer, context);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Expression = (VString)deserializer.ReadObject();
            _Result = (VInt32)deserializer.ReadObject();
            // The static CM.Deserialize takes this component and does not assign the cm field
            // here; OnDeserialization creates the helper afterwards.
            CM.Deserialize(this, deserializer, context);
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // A fresh helper replaces whatever cm held, then receives the sender as an
            // IDeserializer, which is null when the sender is of another type.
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

            if ((groups & BGroup.B) != 0 || (groups & BGroup.A) != 0)
            {
                if (methodInfo != null)
                {
                    try
                    {
                        // The argument array comes from the base class's GetDynamicArguments, and
                        // its order must match the compiled method's parameters. A non-int return
                        // fails the cast and is caught below.
                        if (_Result.SetValue((int)methodInfo.Invoke(null, GetDynamicArguments())))
                            groups |= BGroup.b;
                    }
                    catch (Exception ex)
                    {
                        // Reflection wraps errors from the invoked method in a
                        // TargetInvocationException, hence the inner message. The failure is
                        // logged through VLog with VPopup.Never instead of being stored in
                        // errorMessage, which this method neither sets nor clears.
                        string INNER = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                        VLog.Error(this, string.Format(SR.E20843, INNER), VPopup.Never);
                    }
                }
            }

            return groups;
        }

        [Localizable(false)]
        public override string GetToolTip()
        {
            // Three cases in order: a stored error, no method (shown as "<missing code>"),
            // otherwise "Ok"; each follows the last captured expression text.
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
            get { return new ExprParam(typeof(int)); }
        }

        public string[] Simple
        {
            get {
                List<string> r = new List<string>();
                // Only descriptors that are VDynamicPropertyDescriptor with IsInput set are
                // listed, so entries added through cm appear here too; with no such descriptors
                // the result is an empty array.
                foreach (System.ComponentModel.PropertyDescriptor i in Properties)
                {
                    VDynamicPropertyDescriptor pd = i as VDynamicPropertyDescriptor;
                    if(pd != null && pd.IsInput)
                        r.Add(pd.Name);
                }

                return r.ToArray();
            }
        }

        #region ICustomModel

        /// <summary>
        /// The explicit ICustomModel and ICustomModel3 members below only cast cm to the interface
        /// and pass arguments and results through unchanged.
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
