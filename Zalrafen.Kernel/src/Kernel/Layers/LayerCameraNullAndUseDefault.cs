/*
 * Two layer camera definitions that choose no camera themselves. LayerCameraNull answers
 * GetCameraInfo with null, while LayerCameraUseDefault returns the defaultCamera argument
 * unchanged. Both report every camera as active. When serialized, both store only the base data
 * followed by a version marker of 1.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
	[MetaData]
	public class LayerCameraNull : LayerCameraDefinition
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }

		public LayerCameraNull(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		// --------------------------------------------------------------------

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version marker follows the base data, and Deserialize reads it back in the same
			// position, so the two methods must stay in step.
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
		}

		public override CameraInfo GetCameraInfo(CameraInfo defaultCamera, LayoutEngine le)
		{
			// Callers get no camera info here, not even the default one, which is what sets this
			// class apart from LayerCameraUseDefault.
			return null;
		}

		public override bool IsActiveCamera(Camera camera)
		{
			return true;
		}
    }

	// --------------------------------------------------------------------

	[MetaData]
	public class LayerCameraUseDefault : LayerCameraDefinition
	{
		public override string StaticName { get { return "(default)"; } }
		public override string DisplayName { get { return ""; } }

		public LayerCameraUseDefault(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		// --------------------------------------------------------------------

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
		}

		public override CameraInfo GetCameraInfo(CameraInfo defaultCamera, LayoutEngine le)
		{
			// Passes through whatever the caller supplied, including null.
			return defaultCamera;
		}

		public override bool IsActiveCamera(Camera camera)
		{
			return true;
		}
    }
}
