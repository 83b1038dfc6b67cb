/*
 * A toolbox node that holds a text expression over four int arguments A to D and exposes an int
 * Result. It mirrors the float expression node slot for slot, with VInt32 in place of VSingle. The
 * constructor creates the slots in the Input, Output and Renderer groups. The properties go
 * through those slots, and Serialize and Deserialize keep one fixed version 1 order. Unlike the
 * float node, it overrides InputGroups so that the Renderer group holding the arguments is
 * declared as input alongside the expression.
 */
using System.ComponentModel;
using System.Drawing.Design;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Math;
using Zalrafen.Kernel.IO;


namespace Zalrafen.Basics
{
	#region ExprIntABCD

	[
	VToolBoxItem("Int Expression", "", "Icons.ExprIntABCD.png", "Zalrafen.Nodes.Design", ParentItem=typeof(ExpressionBase), BaseItem=typeof(ExpressionBase)), 
	ClassIcon("Icons.ExprIntABCD.png", "Zalrafen.Nodes.Design"), Small, PropertyBindingTransformer("A", "Result") 
	, EditorBrowsable(EditorBrowsableState.Never), Category("Logic")]


	public class ExprIntABCD : ExpressionBase, ITextEditorKeykordProvider
	{
	
		public ExprIntABCD(VSite site, string name) : base(site, name)
		{
            // The text "A" matches DefaultValue("A"), so a new node's expression is in its default
            // state.
            _Expression = new VString(BGroup.Input, this, "A");
            _Result = new VInt32(BGroup.Output, this, 0);
            _A = new VInt32(BGroup.Renderer, this, 0);
            _B = new VInt32(BGroup.Renderer, this, 0);
            _C = new VInt32(BGroup.Renderer, this, 0);
            _D = new VInt32(BGroup.Renderer, this, 0);

            _Expression.Favored = true;
            _A.Favored = true;
            _B.Favored = true;
            _C.Favored = true;
            _D.Favored = true;
		}

		

		public override string GetToolTip()
		{
			// Shows the last expression source, then either the error message or "Ok" when
			// errorMessage is null.
			return string.Format( "{0}\n{1}", this.lastExpr, this.errorMessage == null ? "Ok" : this.errorMessage );
		}

		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor)), TextEditor(VTextType.Expression3, false), Category("Expression"), DefaultValue("A")]
        public string Expression { get { return _Expression.Value; } set { _Expression.SetValue(value); } }

		/// <summary>
		/// Result is bindable for reading only and has no setter here.
		/// </summary>
		[VBindable(VBindableSupport.Get), Category("Result")]
        public int Result { get { return _Result.Value; } }

		[VBindable, Category("Arguments"), DefaultValue(0)]
        public int A { get { return _A.Value; } set { _A.SetValue(value); } }

		[VBindable, Category("Arguments"), DefaultValue(0)]
        public int B { get { return _B.Value; } set { _B.SetValue(value); } }

		[VBindable, Category("Arguments"), DefaultValue(0)]
        public int C { get { return _C.Value; } set { _C.SetValue(value); } }

		[VBindable, Category("Arguments"), DefaultValue(0)]
        public int D { get { return _D.Value; } set { _D.SetValue(value); } }

		protected VString	_Expression;
		protected VInt32	_Result;
		protected VInt32	_A;
		protected VInt32	_B;
		protected VInt32	_C;
		protected VInt32	_D;


		/// <summary>
		/// Returns Input combined with Renderer, which covers the expression slot (Input) and the
		/// four argument slots (Renderer).
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Input|BGroup.Renderer; 
			}
		}

		/// <summary>
		/// The writes run in the same order that Deserialize reads them: expression, result, A, B,
		/// C, D.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Expression);
			serializer.Write(_Result);
			serializer.Write(_A);
			serializer.Write(_B);
			serializer.Write(_C);
			serializer.Write(_D);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			// Each cast must agree with what Serialize wrote at that position; a wrong type throws
			// InvalidCastException.
			_Expression		= (VString)deserializer.ReadObject();
			_Result			= (VInt32)deserializer.ReadObject();
			_A = (VInt32)deserializer.ReadObject();
			_B = (VInt32)deserializer.ReadObject();
			_C = (VInt32)deserializer.ReadObject();
			_D = (VInt32)deserializer.ReadObject();
		}


		public override string ExprSource
		{
			get { return this.lastExpr; }
		}

		public override ExprParam Return
		{
			// Declares int as the expression's result type, matching the VInt32 Result slot.
			get { return new ExprParam(typeof(int)); }
		}

		public override ExprParam[] Arguments
		{
			get 
			{ 
				// The names and int types here must stay in step with the A to D properties and
				// with Simple.
				return new ExprParam[]
					{
						new ExprParam(typeof(int),"A"),
						new ExprParam(typeof(int),"B"),
						new ExprParam(typeof(int),"C"),
						new ExprParam(typeof(int),"D"),
					};
			}
		}

		public string[] Simple
		{
			// Returns the four argument names for ITextEditorKeykordProvider, as a new array on
			// each call.
			get { return new string[]{ "A","B","C","D" }; } 
		}


		string lastExpr;
	}

	#endregion
}
