using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Particles;

namespace Zalrafen.Designer
{
	#region ParticleStreamNameTypeEditor

	/// <summary>
	/// Drops down the particle link names in use (those the particle system's link-out modules
	/// publish) for a property naming a stream or event. The particle system is the edited
	/// module's owner or one of its parents; for a node beside it, the particle systems of the same
	/// container are asked. A click picks a name; otherwise the value stays.
	/// </summary>
	public sealed class ParticleStreamNameTypeEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.DropDown;
		}

		static List<string> LinkNames(object instance)
		{
			List<string> names = new List<string>();
			IVComponent c = instance is PropertyGroup ? ((PropertyGroup)instance).Component : instance as IVComponent;

			for (IVComponent p = c; p != null; p = p.Parent)
			{
				if (p is ParticleSystem)
				{
					((ParticleSystem)p).AllLinkNames(names);
					return names;
				}
			}

			if (c != null && c.Parent != null)
				foreach (VComponent sibling in c.Parent.Components)
					if (sibling is ParticleSystem)
						((ParticleSystem)sibling).AllLinkNames(names);
			return names;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			if (service == null || context == null)
				return value;

			List<string> names = LinkNames(context.Instance);
			names.RemoveAll(n => string.IsNullOrEmpty(n));
			names = new List<string>(new SortedSet<string>(names, StringComparer.Ordinal));
			if (names.Count == 0)
				return value;

			return VideoSourceTypeEditor.DropDownList(service, names.ToArray(), value);
		}
	}

	#endregion
}
