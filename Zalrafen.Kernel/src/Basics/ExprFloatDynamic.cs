/*
 * Evaluates a user-written expression to a float, taking its inputs from dynamic float properties
 * that start as A, B, C and D and can be changed through the ICustomModel members forwarded to cm.
 * BGroup.A, which the expression text belongs to, triggers GetResource. A change in BGroup.A or
 * BGroup.B then re-invokes methodInfo with GetDynamicArguments(). Serialization writes the base
 * data, a version, the expression, the result and the cm data. OnDeserialization then recreates
 * cm.
 */
using System;
using System.Collections.Generic;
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
	public class ExprFloatDynamic : ExpressionBase, ITextEditorKeykordProvider, ICustomModel3, ICustomModel
	{
		#region [ construtors ]

		/// <summary>
		/// Every explicit ICustomModel and ICustomModel3 member forwards to this object.
		/// Deserialize does not assign it, so OnDeserialization builds a new one.
		/// </summary>
		private CM cm;

		#region -[ Properties ]-

		protected VString _Expression;
		protected VSingle _Result;

		#endregion

		public ExprFloatDynamic(VSite site, string name):base(site, name)
		{
			cm = new CM(this);

			_Expression = new VString(BGroup.A, this, "A");
			_Result = new VSingle(BGroup.a | BGroup.b, this, 0f);
			_Expression.Favored = true;

			// Each starting input is a VSingle in BGroup.B. A new value therefore leads to
			// re-evaluation, but not to GetResource.
			Properties.Add(new VDynamicPropertyDescriptor("A", ((ICustomModel)this).DefaultCategory, true, new VSingle(BGroup.B, this, 0f), typeof(float)));
			Properties.Add(new VDynamicPropertyDescriptor("B", ((ICustomModel)this).DefaultCategory, true, new VSingle(BGroup.B, this, 0f), typeof(float)));
			Properties.Add(new VDynamicPropertyDescriptor("C", ((ICustomModel)this).DefaultCategory, true, new VSingle(BGroup.B, this, 0f), typeof(float)));
			Properties.Add(new VDynamicPropertyDescriptor("D", ((ICustomModel)this).DefaultCategory, true, new VSingle(BGroup.B, this, 0f), typeof(float)));
		}
		#endregion

		#region [ (De-)Serialization ]

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize reads the version, the expression and the result in this order, then
			// hands the rest to CM.Deserialize.
			serializer.WriteVersion(1);
			serializer.Write(_Expression);
			serializer.Write(_Result);

			cm.Serialize(serializer, context);
		}
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			var version = deserializer.ReadVersion(1);
			_Expression = (VString)deserializer.ReadObject();
			_Result = (VSingle)deserializer.ReadObject();

			// This is the static CM.Deserialize given this instance. The cm field is only replaced
			// later, in OnDeserialization.
			CM.Deserialize(this, deserializer, context);
		}
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			// A new CM is created here because the field survives loading unassigned. It receives
			// the sender only if the sender is an IDeserializer.
			cm = new CM(this);
			cm.OnDeserialization(sender as IDeserializer);
		}

		#endregion

		#region [ Properties ]

		#region -[ Expression ]-

		[Localizable(false), VCategory("Expression"), DefaultValue("A")]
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

		#endregion

		#region [ ValidateComponent ]

		/// <summary>
		/// Example: groups = BGroup.A | BGroup.B records the text, calls GetResource once, then
		/// evaluates once. Groups with neither flag return unchanged.
		/// </summary>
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
						// Invoke with a null target calls a static method. The boxed return must
						// be a float, because a boxed double would fail this cast. BGroup.b is
						// added only when SetValue returns true.
						if (_Result.SetValue((float)methodInfo.Invoke(null, GetDynamicArguments())))
							groups |= BGroup.b;
					}
					catch (Exception e)
					{
						// The inner exception carries the message from inside the invoked method.
						// The failure is logged without a popup, and errorMessage is not touched.
						string msg = e.InnerException != null ? e.InnerException.Message : e.Message;
						VLog.Error(this, string.Format(SR.E20841, msg), VPopup.Never);
					}
				}
			}

			return groups;
		}
		#endregion

		#region [ IToolTip Members ]

		[Localizable(false)]
		public override string GetToolTip()
		{
			// errorMessage wins over a null methodInfo, which in turn wins over "Ok". lastExpr
			// always comes first, separated from the status by a newline.
			if (errorMessage != null)
				return string.Format("{0}\n{1}", lastExpr, errorMessage);

			if (methodInfo == null)
				return string.Format("{0}\n{1}", lastExpr, "<missing code>");

			return string.Format("{0}\n{1}", lastExpr, "Ok");
		}
		#endregion

		public override ExprParam Return
		{
			get { return new ExprParam(typeof(float)); }
		}

		/// <summary>
		/// Lists the names of the VDynamicPropertyDescriptor entries marked IsInput, in Properties
		/// order. The array is empty when there are none.
		/// </summary>
		public string[] Simple
		{
			get
			{
				var ret = new List<string>();
				foreach (System.ComponentModel.PropertyDescriptor d in Properties)
				{
					var dd = d as VDynamicPropertyDescriptor;
					if (dd != null && dd.IsInput)
						ret.Add(dd.Name);
				}

				return ret.ToArray();
			}
		}

		/// <summary>
		/// Each call passes straight to cm with the same arguments.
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
	}
}
