/*
 * Hardware set named Tracking that accepts only Tracking_Entry subclasses, fills new slots with
 * Tracking_EntryOff and builds a Camera submenu with one item per camera tracking protocol.
 */
using System;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	/// <summary> A Set of Tracking Devices </summary>
	/// <example> Configuring a Tracking-Device Set </example>
	/// <example> Structure of a Tracking-Device Set </example>
	public class Tracking_Set : IxsaZa.HardwareSet
	{
		public override string Name 
		{
			get
			{
				return "Tracking";
			}
		}
	
		
		public Tracking_Set() : base() {}

		protected Tracking_Set(Tracking_Set tracking, bool clone) : base(tracking, clone)
		{
		}


		protected override bool CheckType(Type hwSetType)
		{
			// IsSubclassOf excludes Tracking_Entry itself, which is abstract anyway.
			return hwSetType.IsSubclassOf(typeof(Tracking_Entry));
		}

		public override HardwareEntry CreateDefaultEntry(int forIndex)
		{
			return new Tracking_EntryOff();
		}

		public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
		{
			if (createSubMenuHandler == null) return;
			
			object objTracking;

			objTracking = createSubMenuHandler(parent, "Camera", null);

			foreach (CameraTrackingProtocol protocol in Enum.GetValues(typeof(CameraTrackingProtocol)))
			{
				// Skips values not defined in the enum. Each item carries the entry type together
				// with the protocol argument that Tracking_EntryCamera's constructor takes.
				if (!Enum.IsDefined(typeof(CameraTrackingProtocol), protocol)) continue;
				createSubMenuHandler(objTracking, protocol.ToString(), new HardwareSetCtrData(typeof(Tracking_EntryCamera), protocol));
			}
		}
	}
}
