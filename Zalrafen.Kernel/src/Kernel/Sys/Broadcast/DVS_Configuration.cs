#region Using Directives


using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

#endregion // Using Directives

namespace Zalrafen.Kernel.Sys.Broadcast
{
	/// <summary>
	/// Instances of this class hold configuration data specific to the DVS Board.
	/// </summary>
	class DVS_Configuration : BroadcastConfiguration
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Zalrafen.Kernel.Sys.Broadcast.DVS_Configuration">Zalrafen.Kernel.Sys.Broadcast.DVS_Configuration</see> class.
		/// </summary>
		public DVS_Configuration()
		{
		}

		#region Clone

		/// <summary>
		/// Clones this Config.
		/// </summary>
		public override BroadcastConfiguration Clone()
		{
			// Overriding Clone keeps the DVS type, so the DVS Validate and the extra serialized
			// version survive a copy.
			DVS_Configuration n = new DVS_Configuration();
			n.CopyFrom(this);
			return n;
		}

		#endregion // Clone

		#region Validate

		/// <summary>
		/// Validates the Settings of the Config.
		/// </summary>
		public override void Validate(BoardDescriptor bd)
		{
			// Buffer limits: internal-key modes get at least 6, all other modes at least 3, and
			// every mode at most 10. For example, 0 becomes 6 or 3, and 12 becomes 10.
			if ((OperationMode & BoardOperationModes.InternalKeyMask) != 0)
			{
				// InternalKey always requires at least 6 Buffers
				if (BufferSize < 6) BufferSize = 6;

				// InternalKey always requires the External Genlock
				this.GenlockSource = DVS_Vendor.ExternalGenlockSource;
			}
			else
			{
				// In all other modes there has to be a minimum of 3 Buffers
				if (BufferSize < 3) BufferSize = 3;
			}

			// This upper clamp runs after the minimums, so it also applies to internal-key modes.
			if (BufferSize > 10) BufferSize = 10;

			// call the base implementation
			base.Validate(bd);
		}

		#endregion // Validate

		#region Serialize / Deserialize

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// The base block is written first, then a DVS block with version 0; Deserialize reads
			// them back in the same order.
			base.Serialize(serializer, context);
			serializer.WriteVersion(0);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}

		#endregion // Serialize / Deserialize
	}
}
