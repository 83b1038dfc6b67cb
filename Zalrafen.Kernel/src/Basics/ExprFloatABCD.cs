/*
 * Evaluates a user-written expression to a float with exactly four fixed float arguments, A, B, C
 * and D. ValidateComponent2 reads the changed groups. BGroup.A, which the expression text belongs
 * to, triggers GetResource. BGroup.A or BGroup.B then invokes methodInfo with the four current
 * values. Errors from the call are kept in errorMessage, so GetToolTip can show them next to
 * lastExpr.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Reflection.Emit;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
	[MetaData, PropertyBindingTransformer(typeof(float), typeof(VSingle), "A", "Result"), Small]
	public class ExprFloatABCD : ExpressionBase, ITextEditorKeykordProvider
	{
		#region [ construtors ]

		#region -[ Properties ]-

		protected VString _Expression;
		protected VSingle _Result;
		/// <summary>
		/// The four arguments are in BGroup.B, so editing one re-evaluates the expression without
		/// running the GetResource step.
		/// </summary>
		protected VSingle _A;
		protected VSingle _B;
		protected VSingle _C;
		protected VSingle _D;

		#endregion

		public ExprFloatABCD(VSite site, string name) : base(site, name)
		{
			_Expression = new VString(BGroup.A, this, "A");
			// The result belongs only to BGroup.b. That is the group ValidateComponent2 adds when
			// the value changes.
			_Result = new VSingle(BGroup.b, this, 0f);
			_A = new VSingle(BGroup.B, this, 0f);
			_B = new VSingle(BGroup.B, this, 0f);
			_C = new VSingle(BGroup.B, this, 0f);
			_D = new VSingle(BGroup.B, this, 0f);
			_Expression.Favored = true;
			_A.Favored = true;
			_B.Favored = true;
			_C.Favored = true;
			_D.Favored = true;
		}
		#endregion

		#region [ IToolTip Members ]

		[Localizable(false)]
		public override string GetToolTip()
		{
			if (errorMessage != null)
				return string.Format("{0}\n{1}", lastExpr, errorMessage);

			if (methodInfo == null)
				return string.Format("{0}\n{1}", lastExpr, "<missing code>");

			return string.Format("{0}\n{1}", lastExpr, "Ok");
		}

		#endregion

		#region [ Properties ]

		#region -[ Expression ]-

		[VCategory("Expression"), DefaultValue("A")]
		[TextEditorAttribute(VTextType.CSExpression, false)]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		public string Expression
		{
			get { return _Expression.Value; }
			set { _Expression.SetValue(value); }
		}

		#endregion

		#region -[ Result ]-

		[VBindable(VBindableSupport.Source), VCategory("Result")]
		public float Result
		{
			get { return _Result.Value; }
		}
		#endregion
		#region -[ Arguments ]-

		[VBindable, VCategory("Arguments"), DefaultValue(0f)]
		public float A
		{
			get { return _A.Value; }
			set { _A.SetValue(value); }
		}

		[VBindable, VCategory("Arguments"), DefaultValue(0f)]
		public float B
		{
			get { return _B.Value; }
			set { _B.SetValue(value); }
		}

		[VBindable, VCategory("Arguments"), DefaultValue(0f)]
		public float C
		{
			get { return _C.Value; }
			set { _C.SetValue(value); }
		}

		[VBindable, VCategory("Arguments"), DefaultValue(0f)]
		public float D
		{
			get { return _D.Value; }
			set { _D.SetValue(value); }
		}

		#endregion

		#endregion
		#region [ (De-)Serialization ]

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize reads back in this exact order, so the two methods must change together.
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
			var version = deserializer.ReadVersion(1);

			_Expression = (VString)deserializer.ReadObject();
			_Result = (VSingle)deserializer.ReadObject();
			_A = (VSingle)deserializer.ReadObject();
			_B = (VSingle)deserializer.ReadObject();
			_C = (VSingle)deserializer.ReadObject();
			_D = (VSingle)deserializer.ReadObject();
		}
		#endregion

		#region [ ValidateComponent ]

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
						// The array order A, B, C, D must match both Arguments and the parameters
						// of the invoked static method. The returned object must be a boxed float
						// for the cast to succeed.
						if (_Result.SetValue((float)methodInfo.Invoke(null, new object[] { _A.Value, _B.Value, _C.Value, _D.Value })))
							groups |= BGroup.b;
						// The error is cleared only after a successful call. If methodInfo is
						// null, errorMessage keeps its previous value.
						errorMessage = null;
					}
					catch (Exception ex)
					{
						// Invoke wraps exceptions thrown inside the called method, so the inner
						// cause is preferred when present. Otherwise the outer message is stored.
						Exception cause = ex.InnerException ?? ex;
						errorMessage = cause.Message;
					}
				}
			}

			return groups;
		}

		#endregion

		public override ExprParam Return
		{
			get { return new ExprParam(typeof(float)); }
		}

		[Localizable(false)]
		public override ExprParam[] Arguments
		{
			get { return new ExprParam[] {	new ExprParam(typeof(float), "A"),
											new ExprParam(typeof(float), "B"),
											new ExprParam(typeof(float), "C"),
											new ExprParam(typeof(float), "D")}; }
		}

		/// <summary>
		/// A fixed list, unlike the descriptor-driven Simple of the dynamic variants.
		/// </summary>
		[Localizable(false)]
		public string[] Simple { get { return new string[] { "A", "B", "C", "D" }; } }
	}
}
