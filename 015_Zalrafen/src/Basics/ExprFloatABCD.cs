/*
 * A toolbox node that holds a text expression over four float arguments A to D and exposes a float
 * Result. The constructor creates one V-typed slot per value and tags it with a group: Input for
 * the expression, Output for the result, Renderer for the arguments. The properties read and write
 * through those slots. Serialize and Deserialize persist all six slots in one fixed order. Return
 * and Arguments describe to the ExpressionBase side the result type and the names an expression
 * may use.
 */
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Drawing.Design;

namespace Zalrafen.Basics
{
	#region ExprFloatABCD

	[
	VToolBoxItem("Float Expression", "", "Icons.ExprFloatABCD.png", "Zalrafen.Nodes.Design", ParentItem=typeof(ExpressionBase), BaseItem=typeof(ExpressionBase)), 
	ClassIcon("Icons.ExprFloatABCD.png", "Zalrafen.Nodes.Design"), Small, PropertyBindingTransformer("A", "Result")
	, EditorBrowsable(EditorBrowsableState.Never), Category("Logic")]

	public class ExprFloatABCD : ExpressionBase, ITextEditorKeykordProvider
	{
		public ExprFloatABCD(VSite site, string name) : base(site, name)
		{
			// The initial text "A" matches DefaultValue("A") on Expression, so a fresh node starts
			// in the property's default state.
			_Expression	= new VString(BGroup.Input, this, "A");
			_Result		= new VSingle(BGroup.Output, this, 0.0f);
			_A = new VSingle(BGroup.Renderer, this, 0.0f);
			_B = new VSingle(BGroup.Renderer, this, 0.0f);
			_C = new VSingle(BGroup.Renderer, this, 0.0f);
			_D = new VSingle(BGroup.Renderer, this, 0.0f);

			// Favored is set on the expression and the four arguments but not on Result.
			_Expression.Favored	= true;
			_A.Favored			= true;
			_B.Favored			= true;
			_C.Favored			= true;
			_D.Favored			= true;
		}

		public override string GetToolTip()
		{
			// The first line is the last expression source; the second is the error message, or
			// "Ok" when errorMessage is null.
			return string.Format( "{0}\n{1}", this.lastExpr, this.errorMessage == null ? "Ok" : this.errorMessage );
		}

		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor)), TextEditor(VTextType.Expression3, false), Category("Expression"), DefaultValue("A")]
        public string Expression { get { return _Expression.Value; } set { _Expression.SetValue(value); } }

		[VBindable(VBindableSupport.Get), Category("Result")]
        public float Result { get { return _Result.Value; } }

		[VBindable, Category("Arguments"), DefaultValue(0.0f)]
        public float A { get { return _A.Value; } set { _A.SetValue(value); } }

		[VBindable, Category("Arguments"), DefaultValue(0.0f)]
        public float B { get { return _B.Value; } set { _B.SetValue(value); } }

		[VBindable, Category("Arguments"), DefaultValue(0.0f)]
        public float C { get { return _C.Value; } set { _C.SetValue(value); } }

		[VBindable, Category("Arguments"), DefaultValue(0.0f)]
        public float D { get { return _D.Value; } set { _D.SetValue(value); } }

		protected VString   _Expression;
		protected VSingle   _Result;
		protected VSingle   _A;
		protected VSingle   _B;
		protected VSingle   _C;
		protected VSingle   _D;


		/// <summary>
		/// Version 1 layout is expression, result, then A, B, C, D. Deserialize reads positionally,
		/// so reordering these writes without changing the version breaks loading of saved nodes.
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
			// The stored slot objects replace the ones built by the constructor. Each is cast in
			// the order Serialize wrote it, so a mismatched stream throws InvalidCastException.
			_Expression		= (VString  )deserializer.ReadObject();
			_Result			= (VSingle  )deserializer.ReadObject();
			_A = (VSingle)deserializer.ReadObject();
			_B = (VSingle)deserializer.ReadObject();
			_C = (VSingle)deserializer.ReadObject();
			_D = (VSingle)deserializer.ReadObject();
		}


		public override string ExprSource
		{
			get { return this.lastExpr; }
		}

		public override ExprParam Return
		{
			get { return new ExprParam(typeof(float)); }
		}

		public override ExprParam[] Arguments
		{
			get 
			{ 
				// A new array is built on every read. Its four names must match Simple and the A
				// to D properties.
				return new ExprParam[]
					{
						new ExprParam(typeof(float),"A"),
						new ExprParam(typeof(float),"B"),
						new ExprParam(typeof(float),"C"),
						new ExprParam(typeof(float),"D"),
					};
			}
		}

		public string[] Simple
		{
			// Supplies the same four argument names for the ITextEditorKeykordProvider interface,
			// as a new array per call.
			get { return new string[]{ "A","B","C","D" }; } 
		}

		string lastExpr;
	}

	#endregion
}
