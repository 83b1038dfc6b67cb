using System;
using System.Windows.Forms;
using Zalrafen.Kernel.Sys.DELTACAST;

namespace Zalrafen.Video
{
	/// <summary>Edits the video packing and DVI mode of a DELTACAST input (NativeDeltacastConfig).</summary>
	public class nv_Deltacast_Config : Form
	{
		readonly ComboBox videoPacking = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 110, Top = 12, Width = 150 };
		readonly ComboBox dviMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 110, Top = 42, Width = 150 };

		public nv_Deltacast_Config()
		{
			Text = "DELTACAST Input";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ClientSize = new System.Drawing.Size(275, 110);
			// Both lists come from Enum.GetValues, so every enum member appears without a
			// hand-kept list.
			foreach (var v in Enum.GetValues(typeof(VideoPacking))) videoPacking.Items.Add(v);
			foreach (var v in Enum.GetValues(typeof(DviMode))) dviMode.Items.Add(v);
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 104, Top = 76 };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 185, Top = 76 };
			Controls.AddRange(new Control[] {
				new Label { Text = "Video packing:", Left = 12, Top = 15, Width = 95 }, videoPacking,
				new Label { Text = "DVI mode:", Left = 12, Top = 45, Width = 95 }, dviMode, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public void SetConfig(NativeDeltacastConfig config)
		{
			// A null config shows DEFAULT's values in both lists.
			config = config ?? NativeDeltacastConfig.DEFAULT;
			videoPacking.SelectedItem = config.VideoPacking;
			dviMode.SelectedItem = config.DviMode;
		}

		public NativeDeltacastConfig GetConfig()
		{
			var d = NativeDeltacastConfig.DEFAULT;
			// Each list falls back to DEFAULT on its own. One empty selection does not reset the
			// other.
			return new NativeDeltacastConfig(
				videoPacking.SelectedItem is VideoPacking p ? p : d.VideoPacking,
				dviMode.SelectedItem is DviMode m ? m : d.DviMode);
		}
	}
}
