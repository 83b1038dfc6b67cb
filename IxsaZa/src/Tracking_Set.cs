using System;
using System.Windows.Forms;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
	#region Tracking_Set
	/// <summary>
	/// Tracking hardware set.
	/// </summary>
	public class Tracking_Set : HardwareSet
	{
		#region Interface Implementation

		/// <summary>
		/// Returns "Tracking".
		/// </summary>
		public override string Name { get { return "Tracking"; } }
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="Tracking_Set"/> class.
		/// </summary>
		public Tracking_Set()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Tracking_Set"/> class.
		/// </summary>
		/// <param name="tracking">The tracking set to copy/clone.</param>
		/// <param name="clone">true to clone; otherwise copy.</param>
		protected Tracking_Set(Tracking_Set tracking, bool clone) : base(tracking, clone)
		{			
		}

		/// <summary>
		/// Gets the type of the hardware set entries.
		/// </summary>
		/// <param name="hwSetType">Type.</param>
		/// <returns></returns>
		protected override bool CheckType(Type hwSetType)
		{
			// IsSubclassOf is strict, so only derived types such as Tracking_EntryOff pass; the
			// abstract base itself would never pass anyway.
			return hwSetType.IsSubclassOf(typeof( Tracking_Entry ));
		}

		/// <summary>
		/// Creates the default Hardware entry.
		/// </summary>
		/// <param name="forIndex">For index (ignored).</param>
		/// <returns></returns>
		public override HardwareEntry CreateDefaultEntry(int forIndex)
		{
			return new Tracking_EntryOff();
		}

		/// <summary>
		/// Creates the menu.
		/// </summary>
		/// <param name="parent">The parent.</param>
		/// <param name="createSubMenuHandler">The create sub menu handler.</param>
		public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
		{
			// Without a handler no menu can be built, so the call does nothing.
			if (createSubMenuHandler == null) return;

			object camera = createSubMenuHandler(parent, "Camera", null);

			// IsDefined filters out values that are not named members of the enum.
			foreach (CameraTrackingProtocol ct in Enum.GetValues(typeof(CameraTrackingProtocol)))
				if (Enum.IsDefined(typeof(CameraTrackingProtocol), ct))
					createSubMenuHandler(camera, ct.ToString(), new HardwareSetCtrData( typeof(Tracking_EntryCamera), ct ));
		}
	}
	#endregion
}
