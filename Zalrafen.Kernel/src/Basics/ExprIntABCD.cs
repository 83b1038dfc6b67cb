/*
 * Evaluates a user-written C# expression over four integer inputs A, B, C and D and publishes the
 * integer outcome as the bindable Result. ValidateComponent2 drives the work. When the A group is
 * flagged, it records the expression text and calls the base class's GetResource. When A or B is
 * flagged, it invokes methodInfo statically with the four values in order and stores the cast
 * result. Serialize and Deserialize must write and read the six value objects in the same order
 * after a version byte. Return, Arguments and Simple describe that same int(A, B, C, D) signature.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Design;
using System.ComponentModel;
using System.Runtime.Serialization;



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
	public class ExprIntABCD : ExpressionBase, ITextEditorKeykordProvider
	{
        /// <summary>
        /// Only these two flags are declared as inputs; A carries the expression text and B carries
        /// the four arguments, matching the groups passed to their value constructors.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.B; } }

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
        
        /// <summary>
        /// Belongs to group b, which ValidateComponent2 adds to the returned groups when SetValue
        /// on this field returns true.
        /// </summary>
        protected VInt32 _Result;

        [VBindable(VBindableSupport.Source)]
        [VCategory("Result")]
        public int Result
        {
            get { return _Result.Value; }
        }


        protected VInt32 _A;
        #region A
        [VBindable]
        [VCategory("Arguments")]
        [DefaultValue(0)]
        public int A
        {
            get { return _A.Value; }
            set { _A.SetValue(value); }
        }
        #endregion
        
        protected VInt32 _B;
        #region B
        [VBindable]
        [VCategory("Arguments")]
        [DefaultValue(0)]
        public int B
        {
            get { return _B.Value; }
            set { _B.SetValue(value); }
        }
        #endregion
        protected VInt32 _C;
        #region C
        [VBindable]
        [VCategory("Arguments")]
        [DefaultValue(0)]
        public int C
        {
            get { return _C.Value; }
            set { _C.SetValue(value); }
        }
        #endregion
        protected VInt32 _D;
        #region D
        [VBindable]
        [VCategory("Arguments")]
        [DefaultValue(0)]
        public int D
        {
            get { return _D.Value; }
            set { _D.SetValue(value); }
        }
        #endregion

		/// <summary>
		/// The group given to each value object decides which branch of ValidateComponent2 a change
		/// to it triggers: editing Expression re-runs GetResource, while editing A to D only
		/// re-invokes.
		/// </summary>
		public ExprIntABCD(VSite site, string name) 
            : base(site, name) 
        {
            _Expression = new VString(BGroup.A, this, "A");
            _Result = new VInt32(BGroup.b, this, 0);

            _A = new VInt32(BGroup.B, this, 0);
            _B = new VInt32(BGroup.B, this, 0);
            _C = new VInt32(BGroup.B, this, 0);
            _D = new VInt32(BGroup.B, this, 0);

            _Expression.Favored = true;
            _A.Favored = true;
            _B.Favored = true;
            _C.Favored = true;
            _D.Favored = true;
		}

        [Localizable(false)]
        public override string GetToolTip()
        {
            // The first line is the last expression text captured in ValidateComponent2; the
            // second is the last evaluation error, or "Ok" when errorMessage is null.
            return string.Format("{0}\n{1}", this.lastExpr, this.errorMessage != null ? this.errorMessage : "Ok");
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The version byte and the six writes below must stay in step with Deserialize, which
            // reads back the same objects in the same order.
            serializer.WriteVersion((byte)1);
            serializer.Write(_Expression);
            serializer.Write(_Result);
            serializer.Write(_A);
            serializer.Write(_B);
            serializer.Write(_C);
            serializer.Write(_D);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Each field is replaced by the object read from the stream, so the casts depend on
            // Serialize's write order: expression, result, then A to D.
            deserializer.ReadVersion(1);
            _Expression = (VString)deserializer.ReadObject();
            _Result = (VInt32)deserializer.ReadObject();
            _A = (VInt32)deserializer.ReadObject();
            _B = (VInt32)deserializer.ReadObject();
            _C = (VInt32)deserializer.ReadObject();
            _D = (VInt32)deserializer.ReadObject();
            
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // lastExpr is captured here, so the tooltip shows the text only as of the last A-group
            // pass.
            if ((groups & BGroup.A) != 0)
            {
                lastExpr = _Expression.Value;
                GetResource(renderer);
            }

            // A change to the expression alone also re-evaluates, so new code runs at once against
            // the current A to D values.
            if ((groups & BGroup.B) != 0 || (groups & BGroup.A) != 0)
            {
                if (methodInfo != null)
                {
                    try
                    {
                        // The null target makes this a static call, and the argument array order
                        // must match Arguments. The (int) cast unboxes the return value and
                        // throws, landing in the catch, if the method returns any other type.
                        if (_Result.SetValue((int) methodInfo.Invoke(null, new object[] { _A.Value, _B.Value, _C.Value, _D.Value })))
                            groups |= BGroup.b;
                        // Clearing the message only after a successful call keeps the tooltip
                        // showing the last failure until an evaluation succeeds.
                        errorMessage = null;
                    }
                    catch (Exception ex)
                    {
                        // Reflection wraps exceptions thrown by the invoked method in a
                        // TargetInvocationException, so the inner exception holds the real
                        // message; a failing cast has no inner exception and reports itself.
                        Exception cause = ex.InnerException ?? ex;
                        errorMessage = cause.Message;
                    }
                }
            }

            return groups;
        }

        public override ExprParam Return
        {
            get { return new ExprParam(typeof(int)); }
        }
        [Localizable(false)]
        public override ExprParam[] Arguments
        {
            get {
                // The order A, B, C, D here must match the order of the values passed to Invoke in
                // ValidateComponent2.
                return new ExprParam[] { 
                    new ExprParam(typeof(int), "A"), 
                    new ExprParam(typeof(int), "B"),
                    new ExprParam(typeof(int), "C"),
                    new ExprParam(typeof(int), "D")
                }; 
            }
        }

        [Localizable(false)]
        public string[] Simple
        {
            get
            {
                // A new array is built on each read and lists the same four names as Arguments.
                return new string[] { "A", "B", "C", "D" };
            }
        }

	}
}
