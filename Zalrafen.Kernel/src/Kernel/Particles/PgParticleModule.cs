/*
 * Base class for particle modules. Each module creates a per-stream instance in Init and refreshes
 * it in Update. Modules that report HasSetupRestore also override SetupRestore, which captures
 * material graphics state through the UpdateGfxState helpers. Validate turns group B changes into
 * the changedFlag that derived Update methods check, and ErrorMsg serves as both display name and
 * error state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Particles {

	#region ParticleModules

	[MetaData]
	public abstract class PgParticleModule : DeferrablePropertyGroup {

		public ModuleInfo ModuleInfo;
		internal String ErrorMsg;

		public override String DisplayName => ErrorMsg;
		public override bool ErrorState => ErrorMsg != null;
		public override bool Grouped => true;
		public virtual ParticleModuleType ModuleType => ParticleModuleType.Modifier;

		/// <summary>
		/// Starts true so the first Update writes every parameter, and Validate sets it again
		/// whenever group B properties change.
		/// </summary>
		internal bool changedFlag = true;
		internal bool changedFlagExtra = true;

		public PgParticleModule(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset) {
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context) {
			base.Serialize(serializer, context);
			serializer.WriteVersion(0);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}

		/// <summary>
		/// Group B changes only mark the module for a parameter rewrite on its next Update, while
		/// group A changes are forwarded to the component as an invalidation.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups) {
			if (groups.HasFlag(BGroup.B))
				changedFlag = true;
			if (groups.HasFlag(BGroup.A))
				Component.Invalidate(BGroup.A);
		}

		internal abstract ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device);
		internal virtual void RenderGizmos(ParticleModuleInstance inst, VRenderer renderer, VDevice device, ref Engine.Matrix44A ms2ws) {
		}
		internal abstract void Update(ParticleModuleInstance inst, ref Engine.Matrix44A ms2ws, bool matrixchanged);

		internal virtual void SetupRestore(ParticleModuleInstance inst,
											VRenderer renderer, VDevice device, VRenderContext context, AbsNode absNode,
											ref int cachedState) {
		}

		internal virtual bool HasSetupRestore => false;
		internal virtual BGroup UpdateOutputs(ParticleModuleInstance inst) => BGroup.None;
		internal virtual bool NeedUpdateOutputs { get; }

		/// <summary>
		/// Sets up the material and applies render state, then stores the device state in the
		/// node's cache slot cachedState and advances cachedState. Successive calls in one pass
		/// therefore fill consecutive slots. With no material it returns a zero pointer and leaves
		/// cachedState unchanged.
		/// </summary>
		internal IntPtr UpdateGfxState(IMaterialDefinition material,
										VRenderer renderer, VDevice device, VRenderContext context, AbsNode absNode,
										ref int cachedState) {
			if (material != null) {
				material.Setup(renderer, device, context, absNode);
				device.VRS.Apply();
				var gfxState = absNode.UpdateCachedGfxState(device.GfxState, cachedState++);
				material.Restore(renderer, device, context, absNode);
				return gfxState.GetPrivateIntPtr();
			} else
				return new IntPtr(0);
		}

		internal IntPtr UpdateGfxState(IMaterialDefinition material,
										VRenderer renderer, VDevice device, VRenderContext context, AbsNode absNode,
										ref int cachedState,
										VertexFormatAttributes attr) {
			if (material != null) {
				material.Setup(renderer, device, context, absNode);
				device.VRS.Apply();
				var dim = device.GfxState.InstanceMatrix;
				var c = device.GfxState.InstanceColor;
				var cmode = device.GfxState.VertexColorMode;

				// Transform0 with Transform1 selects Transform2, and Transform0 alone selects
				// Transform1. Without Transform0 the mode is None even if Transform1 is set.
				device.GfxState.InstanceMatrix = attr.HasFlag(VertexFormatAttributes.Transform0) ?
					attr.HasFlag(VertexFormatAttributes.Transform1) ? Engine.InstanceMatrixMode.Transform2 : Engine.InstanceMatrixMode.Transform1 : Engine.InstanceMatrixMode.None;
				device.GfxState.InstanceColor = attr.HasFlag(VertexFormatAttributes.Color);
				device.GfxState.VertexColorMode = attr.HasFlag(VertexFormatAttributes.VertexColor) ? Engine.VertexColorMode.Modulate : Engine.VertexColorMode.Disable;

				var gfxState = absNode.UpdateCachedGfxState(device.GfxState, cachedState++);
				// The saved settings are put back right after the capture, so the per-format
				// overrides live only in the cached state.
				device.GfxState.InstanceMatrix = dim;
				device.GfxState.InstanceColor = c;
				device.GfxState.VertexColorMode = cmode;
				material.Restore(renderer, device, context, absNode);

				return gfxState.GetPrivateIntPtr();
			} else
				return new IntPtr(0);
		}


		internal virtual void AfterInit(ParticleModuleInstance inst) {
		}

		internal static uint GetMeshHandle(VResource res) {
			var prim = res as VResPrimitive;
			if (prim != null)
				return prim.Geometry.Handle;
			var mesh = res as VResMesh;
			if (mesh != null)
				return mesh.Geometry.Handle;
			return 0;
		}

		/// <summary>
		/// Copies at most 255 characters, keeping only the low byte of each, then writes a zero at
		/// index n, so dest needs 256 bytes for long names.
		/// </summary>
		internal static unsafe void SetLinkName(byte* dest, string linkname) {
			var n = Math.Min(255, linkname.Length);
			for (var i = 0; i < n; i++)
				dest[i] = (byte)linkname[i];
			dest[n] = 0;
		}

		/// <summary>
		/// Falls back to identity when there is no reference or it yields no matrix, and
		/// continuousUpdate is false only when there is no reference.
		/// </summary>
		internal Engine.Matrix44A GetMatrix(PgRefMatrix refmat, out bool continuousUpdate, ref Engine.Matrix44A ms2ws) {
			var res = Engine.Matrix44A.Identity;
			if (refmat != null) {
				var m = refmat.GetMatrixDruingSetup(out continuousUpdate, ref ms2ws);
				if (m.HasValue)
					res = m.Value;
			} else
				continuousUpdate = false;
			return res;
		}

		internal virtual void AllLinkNames(List<String> names) {

		}

		/// <summary>
		/// Returns null outside design mode or once a class icon lookup has failed. Otherwise it
		/// redraws only when the overlay image's hash changes.
		/// </summary>
		protected Image DrawModuleIcon(IClassIconProvider classIconProvider, VRenderer renderer, IDynamicIcon baseDynamicIcon, Type moduleType) {
			if (iconFailed || !Gfx.VRenderer.DesignMode)
				return null;

			if (iconTemplate == null) {
				iconValid = false;
				iconTemplate = classIconProvider.GetClassIcon(moduleType);
				if (iconTemplate == null) {
					iconFailed = true;
					return null;
				}
			}

			if (iconResult == null)
				iconResult = new Bitmap(iconTemplate);

			var img = baseDynamicIcon?.GetImage(classIconProvider, renderer);
			int? h = (img != null ? new int?(img.GetHashCode()) : null);
			// A null hash always counts as changed, so a module without an overlay image redraws
			// on every call.
			if (lastIconHash == null || lastIconHash != h) {
				lastIconHash = h;
				iconValid = false;
			}

			if (!iconValid) {
				using (var g = Graphics.FromImage(iconResult)) {
					g.Clear(Color.Empty);

					var classIcon = classIconProvider.GetClassIcon(moduleType);
					if (classIcon != null) {
						g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
						g.DrawImage(classIcon, 0, 0, iconResult.Width, iconResult.Height);
					}

					if (img != null)
						g.DrawImage(img, new Rectangle(4, 4, iconResult.Width - 8, iconResult.Height - 8), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
				}
				iconValid = true;
			}

			return iconResult;
		}

		private bool iconFailed;
		private bool iconValid;
		private Image iconResult;
		private int? lastIconHash;

		/// <summary>
		/// This field is static, so it is loaded from the first requesting module type and shared
		/// as the source bitmap for every instance's result. Each instance's result is then redrawn
		/// with that instance's own class icon.
		/// </summary>
		private static Image iconTemplate;
	}

	#endregion
}
