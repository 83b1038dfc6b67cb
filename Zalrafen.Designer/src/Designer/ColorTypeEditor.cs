using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace Zalrafen.Designer
{
	/// <summary>
	/// Edits a Color in a ColorEditorWindow dropped down by the editor service. While the window
	/// is open each change is reported through ColorChanged; the colour shown when it closes is
	/// returned.
	/// </summary>
	internal class ColorTypeEditor : UITypeEditor
	{
		ColorEditorWindow window;
		bool withAlpha = true;

		public event ColorChangedEventHandler ColorChanged;

		/// <summary>Whether the window offers the alpha channel.</summary>
		public bool WithAlpha
		{
			get { return withAlpha; }
			set { withAlpha = value; }
		}

		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.DropDown;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			if (service == null || !(value is Color)) return value;

			if (window == null)
			{
				window = new ColorEditorWindow();
				window.ColorChanged += new EventHandler(window_ColorChanged);
			}
			window.Init();
			window.WithAlpha = withAlpha;
			window.Color = (Color)value;

			service.DropDownControl(window);

			return window.Color;
		}

		void window_ColorChanged(object sender, EventArgs e)
		{
			if (ColorChanged != null) ColorChanged(this, window.Color);
		}
	}
}
