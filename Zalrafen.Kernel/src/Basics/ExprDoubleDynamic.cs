/*
 * Evaluates a user-written expression to a double, taking its inputs from dynamic properties that
 * start as A, B, C and D and can be added or removed through the ICustomModel members.
 * ValidateComponent2 reads the changed groups it is given. BGroup.A, set when the expression text
 * changes, leads to GetResource. BGroup.A or BGroup.B then re-invokes methodInfo with
 * GetDynamicArguments(). Serialize and Deserialize must keep the same field order, and after
 * loading, OnDeserialization rebuilds the cm helper.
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
	/// <summary>
	/// The binding transformer attribute pairs the double type with VDouble and names "A" and
	/// "Result". These are also the names of the first input and of the output property.
	/// </summary>
	[MetaData, PropertyBindingTransformer(typeof(double), typeof(VDouble), "A", "Result"), Small]
	public class ExprDoubleDynamic : ExpressionBase, ITextEditorKeykordProvider, ICustomModel3, ICustomModel
	{
		#region [ construtors ]

		/// <summary>
		/// Every explicit ICustomModel and ICustomModel3 member at the end of the class forwards to
		/// this object. Deserialize does not assign it.
		/// </summary>
		private CM cm;

		#region -[ Properties ]-

		protected VString _Expression;
		protected VDouble _Result;

		#endregion

		public ExprDoubleDynamic(VSite site, string name):base(site, name)
		{
			cm = new CM(this);

			_Expression = new VString(BGroup.A, this, "A");
			_Result = new VDouble(BGroup.a | BGroup.b, this, 0d);
			_Expression.Favored = true;

			// Each starting input is a VDouble in BGroup.B. Changing one re-invokes the expression
			// without going through the GetResource step that BGroup.A triggers.
			Properties.Add(new VDynamicPropertyDescriptor("A", ((ICustomModel)this).DefaultCategory, true, new VDouble(BGroup.B, this, 0d), typeof(double)));
			Properties.Add(new VDynamicPropertyDescriptor("B", ((ICustomModel)this).DefaultCategory, true, new VDouble(BGroup.B, this, 0d), typeof(double)));
			Properties.Add(new VDynamicPropertyDescriptor("C", ((ICustomModel)this).DefaultCategory, true, new VDouble(BGroup.B, this, 0d), typeof(double)));
			Properties.Add(new VDynamicPropertyDescriptor("D", ((ICustomModel)this).DefaultCategory, true, new VDouble(BGroup.B, this, 0d), typeof(double)));
		}
		#endregion

		#region [ (De-)Serialization ]

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Version 1 is followed by expression, result and then the cm data. Deserialize reads
			// the same sequence after the base data, so any new field must be added at the same
			// position in both.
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
			_Result = (VDouble)deserializer.ReadObject();

			// This is the static CM.Deserialize given this instance. The cm field keeps whatever
			// it held until OnDeserialization replaces it.
			CM.Deserialize(this, deserializer, context);
		}
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			// A fresh CM is created after loading because Deserialize never assigns cm. It is then
			// given the deserializer, if the sender is one.
			cm = new CM(this);
			cm.OnDeserialization(sender as IDeserializer);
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
		public double Result
		{
			get { return _Result.Value; }
		}

		#endregion

		#endregion

		#region [ ValidateComponent ]

		/// <summary>
		/// Example: groups = BGroup.B skips GetResource and only re-evaluates. Groups containing
		/// neither A nor B come back unchanged.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// lastExpr is recorded before GetResource, so the tooltip shows the text just
				// used.
				lastExpr = _Expression.Value;
				GetResource(renderer);
			}

			if ((groups & BGroup.B) != 0 || (groups & BGroup.A) != 0)
			{
				if (methodInfo != null)
				{
					try
					{
						// A null target makes Invoke call a static method. The boxed result must
						// be exactly a double for the cast. BGroup.b is added only when SetValue
						// returns true.
						if (_Result.SetValue((double)methodInfo.Invoke(null, GetDynamicArguments())))
							groups |= BGroup.b;
					}
					catch (Exception e)
					{
						// Invoke wraps exceptions thrown inside the called method, so the inner
						// message is the useful one. Failures are only logged here, with
						// VPopup.Never, and errorMessage is left as it was.
						string msg = e.InnerException != null ? e.InnerException.Message : e.Message;
						VLog.Error(this, string.Format(SR.E20842, msg), VPopup.Never);
					}
				}
			}

			return groups;
		}
		#endregion

		#region [ IToolTip Members ]

		/// <summary>
		/// The checks run in order: errorMessage takes precedence, then a null methodInfo, then
		/// "Ok". Each result is lastExpr and a status joined by a newline.
		/// </summary>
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

		public override ExprParam Return
		{
			get { return new ExprParam(typeof(double)); }
		}

		/// <summary>
		/// Returns the names of the VDynamicPropertyDescriptor entries whose IsInput is true, in
		/// Properties order. Other descriptors are skipped, and the array is empty when none match.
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
		/// These explicit implementations pass each call unchanged to cm.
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
