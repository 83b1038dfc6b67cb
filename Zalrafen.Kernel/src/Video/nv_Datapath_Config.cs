using System;
using System.Windows.Forms;

namespace Zalrafen.Video
{
	/// <summary>Edits the pixel format of a Datapath capture input (NativeDatapathConfig).</summary>
	public class nv_Datapath_Config : Form
	{
		/// <summary>
		/// DropDownList allows only the listed formats to be picked, never free text.
		/// </summary>
		readonly ComboBox pixelFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 110, Top = 12, Width = 150 };

		public nv_Datapath_Config()
		{
			Text = "Datapath Input";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ClientSize = new System.Drawing.Size(275, 80);
			pixelFormat.Items.AddRange(new object[] { DatapathPixelFormat.RGB555, DatapathPixelFormat.RGB565, DatapathPixelFormat.RGB888 });
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 104, Top = 46 };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 185, Top = 46 };
			Controls.AddRange(new Control[] { new Label { Text = "Pixel format:", Left = 12, Top = 15, Width = 95 }, pixelFormat, ok, cancel });
			// Enter and Esc map to OK and Cancel. Each button's DialogResult closes a modal
			// ShowDialog with that result.
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public void SetConfig(NativeDatapathConfig config)
		{
			// A null config shows the DEFAULT pixel format.
			pixelFormat.SelectedItem = (config ?? NativeDatapathConfig.DEFAULT).PixelFormat;
		}

		public NativeDatapathConfig GetConfig()
		{
			// With nothing selected, DEFAULT's pixel format is returned, so the result always
			// holds a DatapathPixelFormat.
			return new NativeDatapathConfig(pixelFormat.SelectedItem is DatapathPixelFormat f ? f : NativeDatapathConfig.DEFAULT.PixelFormat);
		}
	}
}
