using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Zalrafen.Designer
{
	#region VideoSourceTypeEditor

	/// <summary>
	/// Drops down the video sources the edited node offers (its AvailableSources) for its source
	/// name; a click picks one. With no sources, or when the list is closed without a pick, the
	/// value stays.
	/// </summary>
	public sealed class VideoSourceTypeEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.DropDown;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			object instance = context == null ? null : context.Instance;
			PropertyDescriptor sourcesPD = instance == null ? null : TypeDescriptor.GetProperties(instance)["AvailableSources"];
			string[] sources = sourcesPD == null ? null : sourcesPD.GetValue(instance) as string[];
			if (service == null || sources == null || sources.Length == 0)
				return value;

			return DropDownList(service, sources, value);
		}

		/// <summary>
		/// Drops down <paramref name="items"/> under the edited property; a click picks one, else
		/// <paramref name="value"/> stays.
		/// </summary>
		internal static object DropDownList(IWindowsFormsEditorService service, object[] items, object value)
		{
			using (ListBox list = new ListBox())
			{
				list.BorderStyle = BorderStyle.None;
				list.Items.AddRange(items);
				list.SelectedItem = value as string;
				list.Height = list.ItemHeight * Math.Min(items.Length, 12) + 4;
				object picked = null;
				list.Click += (s, e) => { picked = list.SelectedItem; service.CloseDropDown(); };
				service.DropDownControl(list);
				return picked ?? value;
			}
		}
	}

	#endregion
}
