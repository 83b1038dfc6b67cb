using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Layers
{
	/// <summary>
	/// Base class for camera definitions that look at a layer
	/// </summary>
	[MetaData]
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
	public abstract class LayerCameraDefinition : DeferrablePropertyGroup
	{
		/// <summary>
		/// Returns the camera info object for this layer.
		/// </summary>
		/// <param name="defaultCamera">Camera info to fill in</param>
		/// <returns>New or same instance as given default camera</returns>
		public abstract CameraInfo GetCameraInfo(CameraInfo defaultCamera, LayoutEngine le);

		protected LayerCameraDefinition(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize treats any peeked value below 100 as no version at all.
			serializer.WriteVersion(100);
		}
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// The version is consumed only when it is at least 100. A smaller value is left in the
			// stream for the next reader, so data without this version still loads.
			var ver = deserializer.PeekVersion();
			if (ver >= 100) ver = deserializer.ReadVersion(100);
		}

		public virtual void NotifyAbsTreeChanged() { }

		public virtual void ValidatePathToCamera(VRenderer renderer, VDevice device, AbsNodeBase target) { }


		public virtual bool IsActiveCamera(Camera camera)
		{
			return false;
		}

		public virtual void CollectReferencedLayers(HashSet<Layer3DRoot> collected)
		{
		}

		public virtual Layer3DRoot GetEffectiveCameraRoot()
		{
			return null;
		}

		/// <summary>
		/// The base never reports lens distortion and ignores assignments; only overrides can
		/// change this.
		/// </summary>
		public virtual bool LensDistortion
		{
			get
			{
				return false;
			}
			set
			{
				// no-op
			}
		}
	}
}
