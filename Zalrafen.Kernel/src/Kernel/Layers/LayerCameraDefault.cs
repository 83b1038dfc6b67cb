/*
 * A camera layer definition that stores a camera name and a lens-distortion flag as serialized
 * values, and passes camera lookups to a CameraResolver built over the name value. The resolver is
 * created in CreateMembers and built again in OnDeserialization, because Deserialize replaces
 * _Camera with a freshly read object. Two static helpers support editing and rendering: one
 * collects linkable camera nodes with a breadth-first walk, and one fits a projection matrix to a
 * design size.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Basics;
using SlimDX;
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;
using Vector2 = Zalrafen.Kernel.Engine.Vector2;
using Zalrafen.License.Flow;

namespace Zalrafen.Kernel.Layers {

	[MetaData]
	public class LayerCameraDefault : LayerCameraDefinition {
		public const string DefaultCameraName = "(default)";

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return this.Camera; } }

		#region Members

		protected VString _Camera = null;
		protected VBoolean _LensDistortion = null;
		/// <summary>
		/// Built over whichever _Camera object exists when it is constructed, so it must be rebuilt
		/// whenever _Camera is replaced.
		/// </summary>
		private CameraResolver camResolver = null;
		#endregion

		public LayerCameraDefault(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {
			UpdateLensDistortionVisibility();
		}

		protected override void Dispose(bool disposing) {
			camResolver.Dispose();
			base.Dispose(disposing);
		}

		protected override void CreateMembers() {
			base.CreateMembers();

			_Camera = new VString(BGroup.A, Component, DefaultCameraName);
			_Camera.Favored = true;

			camResolver = new CameraResolver(_Camera, null);

			_LensDistortion = new VBoolean(BGroup.A, Component, true);
		}

		private void UpdateLensDistortionVisibility() {
			// The flag is shown only when this license detail must be advertised and the component
			// is not a Layer3DRef; in every other case it is hidden.
			if (IInfoExtensions.MustAdvertise(LicDetail.LayerMaterial_LensDistortion))
			{
				// Even though this attribute will be visible when the component is embedded in a LayerBox (Layer3DRef),
				// it has no useful meaning beyond the Layer3DRoot level.
				if (this.Component is Layer3DRef) {
					_LensDistortion.Hidden = true;
					return;
				}
				_LensDistortion.Hidden = false;
				return;
			}
			_LensDistortion.Hidden = true;
		}


		#region Properties

		[Category("3D")]
		[DefaultValue(DefaultCameraName)]
		[Editor("Zalrafen.Designer.Wizards.LayerCameraEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[Sort(1, 0)]
		public string Camera { get { return _Camera.Value; } set { _Camera.SetValue(value); } }

		[Category("3D")]
		[DefaultValue(true)]
		[Sort(4, 0)]
		public override bool LensDistortion { get { return _LensDistortion.Value; } set { _LensDistortion.SetValue(value); } }


		#endregion

		protected override void Serialize(ISerializer serializer, StreamingContext context) {
			base.Serialize(serializer, context);
			// Version 2 added the lens-distortion value, and the write order must match the read
			// order in Deserialize.
			serializer.WriteVersion(2);

			serializer.Write(this._Camera);
			serializer.Write(this._LensDistortion);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
			base.Deserialize(deserializer, context);
			var version = deserializer.ReadVersion(2);

			this._Camera = (VString)deserializer.ReadObject();
			// A version 1 stream ends after the camera value, so the flag is rebuilt with the same
			// default of true that CreateMembers uses.
			if (version >= 2)
			{
				this._LensDistortion = (VBoolean)deserializer.ReadObject();	
			}
			else // LayerCameraDefault version 1 did not have the LensDistortion property
			{
				_LensDistortion = new VBoolean(BGroup.A, Component, true);
			}
		}


		protected override void OnDeserialization(object sender) {
			base.OnDeserialization(sender);

			// Deserialize swapped _Camera, so the resolver built in CreateMembers still holds the
			// old object.
			camResolver = new CameraResolver(_Camera, null);
			UpdateLensDistortionVisibility();
		}

		protected override void OnEnabledChanged() {
			// Both members were created in BGroup.A, so that group is invalidated before the base
			// class reacts to the new enabled state.
			this.Invalidate(BGroup.A);
			base.OnEnabledChanged();
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups) {
			// The resolver receives the enabled state and may add groups to the ref set; BGroup.pg
			// is then added in every case.
			camResolver.Validate(this.IsEnabled, ref groups);

			// We do not compute the shadows here anymore.
			groups |= BGroup.pg;
		}

		public override void NotifyAbsTreeChanged() {
			camResolver.NotifyAbsTreeChanged();
		}

		public override void ValidatePathToCamera(VRenderer renderer, VDevice device, AbsNodeBase target) {
			camResolver.ValidatePathToCamera(renderer, device, target);
		}


		public override CameraInfo GetCameraInfo(CameraInfo defaultCamera, LayoutEngine le) {
			// When the resolver yields no camera, the caller's default camera is used.
			return camResolver.GetCameraInfo() ?? defaultCamera;
		}

		public override bool IsActiveCamera(Camera camera) {
			// Returns false for a null camera, while the root uses free flight, or when the camera
			// is not the one the resolver found.
			return camera != null
			&& !(Component as Layer3DRoot).UseFreeFlight
			&& camResolver.IsResolvedCamera(camera);
		}

		public override void CollectReferencedLayers(HashSet<Layer3DRoot> collected) {
			camResolver.CollectReferencedLayers(collected);
		}

		/// <summary>
		/// Returns the Layer3DRoot that contains the currently referenced camera, 
		/// or this.Component if it is itself a Layer3DRoot.
		/// Returns null if none of those is the case.
		/// </summary>
		public override Layer3DRoot GetEffectiveCameraRoot() {
			return camResolver.GetEffectiveCameraRoot();
		}

		// This will find all cameras that can be linked against.
		public static List<KeyValuePair<string, AbsNodeBase>> GetAllCameraNodes(VLinkable linkable) {
			List<KeyValuePair<string, AbsNodeBase>> result = new List<KeyValuePair<string, AbsNodeBase>>();
			if (linkable != null) {
				// The same linkable serves as the walk's start and as the context that camera
				// names are resolved against.
				FindCameras(result, linkable, linkable);
			}
			return result;
		}

		/// <summary>
		/// Walks breadth-first from the linkable's first AbsNode, adding each node whose linkable
		/// is a Camera and queueing the DepCamera nodes of each IAbsCamera node. The result stays
		/// empty when the linkable is null or has no AbsNodes.
		/// </summary>
		private static void FindCameras(List<KeyValuePair<string, AbsNodeBase>> result, VLinkable linkable, VLinkable local) {
			if (linkable != null && linkable.AbsNodeCount > 0) {
				// Only one AbsNode should exist
				System.Diagnostics.Debug.Assert(linkable.AbsNodeCount == 1);
				Queue<AbsNodeBase> nodeQueue = new Queue<AbsNodeBase>();
				nodeQueue.Enqueue(linkable.AbsNodes.Nodes[0]);
				while (nodeQueue.Count > 0) {
					var node = nodeQueue.Dequeue();
					var cam = (node.Linkable as Camera);
					if (cam != null) {
						result.Add(new KeyValuePair<string, AbsNodeBase>(cam.GetCameraName(local), node));
					}
					var nodeami = node as IAbsCamera;
					if (nodeami != null) {
						for (int i = 0; i < nodeami.DepCamera.Count; ++i) {
							nodeQueue.Enqueue(nodeami.DepCamera.Nodes[i]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Apply scaling and transformation to projection matrix in order to match data aspect and projection aspect.
		/// </summary>
		public static Matrix ApplyPixelSpaceToProjection(Matrix matrix, Vector2 designSize) {
			// The target dimensions where we want our final projection matrix to cover
			Matrix result = matrix;
			bool isOrtho;
			bool shouldScaleByViewport;

			float distance;
			float fieldOfView;
			float screenWidthOff;
			float screenWidthOn;
			float screenHeightOff;
			float screenHeightOn;
			float clipNear;
			float clipFar;

			Zalrafen.Basics.Camera.DecomposeProjectionMatrix(result, 
				out isOrtho, out shouldScaleByViewport, 
				out distance, out fieldOfView, 
				out screenWidthOff, out screenWidthOn, out screenHeightOff, out screenHeightOn, 
				out clipNear, out clipFar);

			// These are the on-screen extents taken from the decomposed projection; their ratio is
			// compared with the design size below.
			float orgWidth = Math.Abs(screenWidthOn - screenWidthOff);
			float orgHeight = Math.Abs(screenHeightOn - screenHeightOff);

			if (isOrtho) {
				// An orthographic matrix is scaled by original extent over design size; for
				// example, an extent of 2 with a design width of 1920 gives an x scale of 2/1920.
				result = Matrix.Multiply(result, Matrix.Scaling(orgWidth / designSize.x, orgHeight / designSize.y, 1.0f));
			} else if (orgWidth > 0 && orgHeight > 0) {
				// Ratios needed to "cover" original and target area
				float ratioOrg = orgWidth / orgHeight;
				float ratioTarget = designSize.x / designSize.y;

				if (ratioTarget == ratioOrg) {
					// For matrix, it does not matter at which distance one changes the scale.
					// Because the perspective division will square out everything, anyways.
					float offsetDistance = designSize.y * distance / orgHeight;
					result = Matrix.Multiply(Matrix.Translation(0, 0, offsetDistance), result);
				} else if (ratioTarget > ratioOrg) {
					float offsetDistance = designSize.y * distance / orgHeight;
					result = Matrix.Multiply(Matrix.Translation(0, 0, offsetDistance), result);
					result = Matrix.Multiply(result, Matrix.Scaling(ratioOrg / ratioTarget, 1.0f, 1.0f));
				} else {
					// A design narrower than the original bases the offset on width instead and
					// scales y by ratioTarget / ratioOrg.
					float offsetDistance = designSize.x * distance / orgWidth;
					result = Matrix.Multiply(Matrix.Translation(0, 0, offsetDistance), result);
					result = Matrix.Multiply(result, Matrix.Scaling(1.0f, ratioTarget / ratioOrg, 1.0f));
				}
			}

			return result;
		}

	}
}
