/*
 * Abstract base for expression components. Arguments, Return and ExprSource default to null or the
 * default ExprParam. Setting Method stores the MethodInfo and invalidates BGroup.Reset, one of the
 * InputGroups, and a non-null ErrorMessage makes GetImage switch to the error icon.
 */
using System.Reflection;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
	[VToolBoxItem("Expression", "", "Icons.ExpressionBase.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.ExpressionBase.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Category("Logic")]
	[Sort(20)]
	public abstract class ExpressionBase : VComponent, IExpression, IDynamicIcon, IManagedCategories
	{
		public ExpressionBase(VSite site, string name)
			: base(site, name)
		{
		}

		protected override BGroup InputGroups
		{
			get { return BGroup.Reset | BGroup.Static; }
		}

		public virtual ExprParam[] Arguments
		{
			get { return null; }
		}

		public virtual ExprParam Return
		{
			get { return default(ExprParam); }
		}

		public virtual string ExprSource
		{
			get { return null; }
		}

		protected MethodInfo methodInfo;

		public virtual MethodInfo Method
		{
			set
			{
				methodInfo = value;
				Invalidate(BGroup.Reset);
			}
		}

		protected string errorMessage;
		public string ErrorMessage
		{
			set
			{
				errorMessage = value;
			}
		}

		/// <summary>
		/// Has no members; it exists only so that GetImage can look up its ClassIcon attribute by
		/// type.
		/// </summary>
		[ClassIcon("Icons.ExpressionBaseError.png", "Zalrafen.Nodes.Design")]
		private class _ErrorClass
		{
		}

		public virtual System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			if (errorMessage == null)
				return classIconProvider.GetClassIcon(GetType());

			return classIconProvider.GetClassIcon(typeof(_ErrorClass));
		}
		#region IManagedCategories Members


		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public string[] GetSortedCats()
		{
			return new string[]
			{
				"Expression",
				"Arguments",
			};
		}
		#endregion
	}
}
