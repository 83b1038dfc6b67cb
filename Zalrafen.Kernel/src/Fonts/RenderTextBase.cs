/*
 * Provides a base scene node for text rendering that holds a bindable text resource and supports
 * picking. The text lives in a resource property that is serialized with a version tag. Whatever
 * that property is bound to supplies the node's icon and tooltip. Static sampler-state arrays are
 * built lazily on first access and shared by all instances. A nested abstract node runs hit tests
 * for mouse and touch input by intersecting rays, parabolic arcs or controller positions with the
 * object-space box from GetBoundingBoxData, which returns false here and can be overridden.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

using Zalrafen;
using Zalrafen.Fonts;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;
using Vector4 = SlimDX.Vector4;
using Viewport = Zalrafen.Kernel.Engine.Viewport;
using Zalrafen.Kernel.Tools;
using SlimDX;


namespace Zalrafen.Fonts
{
	[MetaData]
	public class RenderTextBase : VSingleLinkable, IDynamicIcon, IAbsBoundingBox, IDoNotOptimize
	{
      /// <summary>
      /// Backing property for Text, created in the constructor and replaced wholesale by
      /// Deserialize, so a reference taken before loading is no longer the live one afterwards.
      /// </summary>
      internal VResourceProperty _Text;

		protected override Zalrafen.Kernel.CModel.BGroup InputGroups
		{
			get
			{
				// Same group the constructor assigns to _Text.
				return Zalrafen.Kernel.CModel.BGroup.A;
			}
		}


      /// <summary>
      /// Stays Medium unless DeleteOldResolution finds an integer in the removed Resolution
      /// property; that integer is then cast to VFontQuality.
      /// </summary>
      protected VFontQuality _importedQuality = VFontQuality.Medium;

		public RenderTextBase(VSite site, string name)
			: base(site, name)
		{
            _Text = new VResourceProperty(BGroup.A, this, typeof(VResText));
            _Text.Favored = true;
        }

        [VCategory("Text")]
        [VBindable(Substitutable = true)]
        public VResText Text
        {
            set
            {
                // Goes through the resource property's SetValue rather than a field; the getter
                // casts the property's Value back to VResText.
                _Text.SetValue(value);
            }
            get
            {
                return (VResText)_Text.Value;
            }
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version and write order must match Deserialize: base data, version 2, then the text
			// property.
			serializer.WriteVersion(2);
            serializer.Write(_Text);

        }

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
            // Replaces the constructor-created property with the stored object instead of copying
            // its value into it.
            _Text = (VResourceProperty)deserializer.ReadObject();
        }


		private void DeleteOldResolution(object stateObject)
		{
			// stateObject is cast to the old VInt32 Resolution property and throws for any other
			// type; a null passes through, DeleteProperty returns null, and the quality is left
			// unchanged.
			VInt32 res = (VInt32)stateObject;
			object ret = DeleteProperty(this, res, "Resolution", "RenderText");
			if (ret is int)
			{
				_importedQuality = (VFontQuality)(int)ret;
			}
		}

		/// <summary>
		/// Strips a legacy property from its owner and returns the value it held before removal, or
		/// null if the property is null or any step throws. First any exposure and then any binding
		/// is undone, each with a warning. Then the descriptor is removed from the owner's property
		/// list and the property is disposed.
		/// </summary>
		protected static object DeleteProperty(object caller, VProperty property, string name, string nodeName)
		{
			if (property == null) return null;
			try
			{
				// Read before any removal step so the caller still receives the value.
				object ret = property.Value;

				if (property.Exposing != null)
				{
					VLog.Warning(nodeName, string.Format("Exposed {0} property of {1} has been removed while importing Zalrafen 2006 format", name, caller), VPopup.Never);
					property.Unexpose(false);
				}

				if (property.Binding != null)
				{
					VLog.Warning(nodeName, string.Format("Binding of {0} property of {1} has been deleted while importing Zalrafen 2006 format", name, caller), VPopup.Never);
					property.Binding.Dispose();
				}

				VComponent.SaveRemoveProperty(property.Owner.Properties, property.PropertyDescriptor);
				property.Dispose();
				return ret;
			}
			catch (Exception ex)
			{
				// Failures are logged, not rethrown, so callers see null just as for a missing
				// property.
				VLog.Error(nodeName, string.Format("Error importing Zalrafen 2006 format. {0} property of {1}", name, caller), ex, VPopup.DesignOnly);
				return null;
			}
		}
		
		

      /// <summary>
      /// Both arrays stay null until one of the accessors first runs.
      /// </summary>
      private static VSamplerState[] samplerStateAF = null;
      private static VSamplerState[] samplerStateHdr = null;

      protected static VSamplerState[] SamplerStateAF
      {
         get
         {
            if (samplerStateAF == null)
               FillSamplerStateAF();

            return samplerStateAF;
         }
      }
      
      protected static VSamplerState[] SamplerStateHdr
      {
         get
         {
            // Tests samplerStateAF because FillSamplerStateAF fills both arrays in the same call.
            if (samplerStateAF == null)
               FillSamplerStateAF();

            return samplerStateHdr;
         }
      }

      protected static void FillSamplerStateAF() 
      {
         // The three entries filter progressively more: entry 0 is linear for min and mag, 1 adds
         // anisotropic minification, and 2 is anisotropic for both. All use point mip filtering
         // and the device's maximum anisotropy.
         samplerStateAF = new VSamplerState[3];
         samplerStateHdr = new VSamplerState[2];

         samplerStateAF[0] = new VSamplerState(VStructUsage.Custom);
         samplerStateAF[0].MinFilter = VTextureFilterMin.Linear;
         samplerStateAF[0].MagFilter = VTextureFilterMag.Linear;
         samplerStateAF[0].MipFilter = VTextureFilterMip.Point;
         samplerStateAF[0].MaxAnisotropy = VDeviceCaps.Caps2.MaxAnisotropy;

         samplerStateAF[1] = new VSamplerState(VStructUsage.Custom);
         samplerStateAF[1].MinFilter = VTextureFilterMin.Anisotropic;
         samplerStateAF[1].MagFilter = VTextureFilterMag.Linear;
         samplerStateAF[1].MipFilter = VTextureFilterMip.Point;
         samplerStateAF[1].MaxAnisotropy = VDeviceCaps.Caps2.MaxAnisotropy;


         samplerStateAF[2] = new VSamplerState(VStructUsage.Custom);
         samplerStateAF[2].MinFilter = VTextureFilterMin.Anisotropic;
         samplerStateAF[2].MagFilter = VTextureFilterMag.Anisotropic;
         samplerStateAF[2].MipFilter = VTextureFilterMip.Point;
         samplerStateAF[2].MaxAnisotropy = VDeviceCaps.Caps2.MaxAnisotropy;

         
         // HDR entry 0 is anisotropic for min and mag; entry 1 is assigned from entry 0 and then
         // flagged as sRGB.
         samplerStateHdr[0] = new VSamplerState(VStructUsage.Custom);
         samplerStateHdr[0].MinFilter = VTextureFilterMin.Anisotropic;
         samplerStateHdr[0].MagFilter = VTextureFilterMag.Anisotropic;
         samplerStateHdr[0].MaxAnisotropy = VDeviceCaps.Caps2.MaxAnisotropy;

         samplerStateHdr[1] = samplerStateHdr[0];
         samplerStateHdr[1].SrgbTexture = true;

      }

      /// <summary>
      /// Supplies the nested ABSBase, which carries this node's hit-testing logic.
      /// </summary>
      protected override AbsNodeBase CreateAbsNode()
      {
         return new ABSBase(this);
      }

      /// <summary>
      /// Picks an icon in order of preference: the bound source's own dynamic icon, then a font
      /// image from a bound TextEffectBase if it yields one, otherwise the generic icon for this
      /// class.
      /// </summary>
      public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
      {
         if (_Text.Binding != null)
         {
            if (_Text.Binding.SourceC is IDynamicIcon)
               return ((IDynamicIcon)_Text.Binding.SourceC).GetImage(classIconProvider, renderer);

            TextEffectBase effect = _Text.Binding.SourceC as TextEffectBase;
            if (effect != null)
            {
               System.Drawing.Image fontImage = effect.GetFontImage(classIconProvider, renderer);
               if (fontImage != null)
                  return fontImage;
            }
         }

         return classIconProvider.GetClassIcon(GetType());
      }

      public override bool CanCollapseContent
      {
         get
         {
            return true;
         }
      }

      public override string GetToolTip()
      {
         // Delegates to the bound source when it can supply a tooltip, otherwise falls back to the
         // base tooltip.
         if (_Text.Binding != null && _Text.Binding.SourceC is IToolTipProvider)
            return ((IToolTipProvider)_Text.Binding.SourceC).GetToolTipText();

         return base.GetToolTip();
      }

      /// <summary>
      /// The default reports no box; both intersection tests in ABSBase build their box from
      /// bbData.V1 and V2 after calling this.
      /// </summary>
      public virtual bool GetBoundingBoxData(ref BBData bbData)
      {
         return false;
      }

      public OptimzationBanReason GetReason()
      {
         // Exempts the node from optimization, giving rendering as the reason.
         return OptimzationBanReason.Rendering;
      }

      protected static PerfMon.Token PerfToken = new PerfMon.Token("TextRendering", 0xff40ff80);

      protected class ABSBase : AbsNode, IRayIntersection
      {
         /// <summary>
         /// Owning text node, used to reach its site's pipe index when choosing the reference
         /// viewport.
         /// </summary>
         private RenderTextBase renderText;

         internal ABSBase(RenderTextBase renderText)
            : base(renderText)
         {
            this.renderText = renderText;
         }


		   /// <summary>
		   /// Mouse picking: x and y are fractions of the reference viewport, so x = 0.25 on a
		   /// 1920-wide viewport gives pixel 480. That pixel must lie inside this node's cluster
		   /// viewport. It is then unprojected at depths 0 and 1 with the world matrix included,
		   /// giving an object-space segment that is tested against the bounding box.
		   /// </summary>
		   public bool FindIntersection(VDevice device, float x, float y, float closestFoundZ, bool onlyBoundingVolumes, out float zDepth, out Vector3 worldPosition)
		   {
			   Vector3 resultingCoordinates = new Vector3(float.NaN, float.NaN, float.NaN);
			   zDepth = float.NaN;
			   worldPosition = new Vector3(float.NaN, float.NaN, float.NaN);

			   Matrix world = base.RetrieveAbsoluteWorldMatrix(false);
			   Matrix proj = RetrieveAbsoluteProjectionMatrix(false, device, false, null);
			   Matrix view = RetrieveAbsoluteViewMatrix(false);
			   Viewport viewport;

			   // In cluster preview the reference viewport comes from the machine's render setup
			   // instead of the device.
			   if (MachineManager.LocalInternal[renderText.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.ClusterPreview)
			   {
				   viewport = MachineManager.LocalInternal[renderText.Site.PipeIndexPositive].RenderSetup.ClusterPreviewViewport;
			   }
			   else
			   {
				   viewport = device.RenderSetupClusterViewport;
			   }

			   Viewport clusterViewport = base.RetrieveAbsoluteViewport(false, device, true);

			   Vector2 mousePos = new Vector2(x * viewport.Width, y * viewport.Height);

			   if (mousePos.X < (float)(clusterViewport.X) || mousePos.X > (float)(clusterViewport.X + clusterViewport.Width) || mousePos.Y < (float)(clusterViewport.Y) || mousePos.Y > (float)(clusterViewport.Y + clusterViewport.Height))
			   {  // Not our viewport
				   return false;
			   }

			   Vector3 lineStart = VMath.Unproject(new Vector3(mousePos.X, mousePos.Y, 0.0f), clusterViewport, proj, view, world);
			   Vector3 lineEnd = VMath.Unproject(new Vector3(mousePos.X, mousePos.Y, 1.0f), clusterViewport, proj, view, world);

			   Vector3 localLineEnd = lineEnd - lineStart;

			   float hitFactor = -1.0f;
            BBData bbData = default(BBData);
            ((RenderTextBase)base.Linkable).GetBoundingBoxData(ref bbData);
			   if (SlimDX.BoundingBox.Intersects(new SlimDX.BoundingBox(bbData.V1, bbData.V2), new SlimDX.Ray(lineStart, localLineEnd), out hitFactor))
			   {
				   // Divides the hit by the segment length so it can scale localLineEnd directly
				   // to the object-space hit point.
				   hitFactor /= localLineEnd.Length();

				   Vector3 reprojectedResult = lineStart + (localLineEnd * hitFactor);

				   // Projecting the hit back through world, view and projection yields its screen
				   // depth, for comparison with other hits.
				   Matrix m = Matrix.Multiply(world, Matrix.Multiply(view, proj));

				   resultingCoordinates = Vector3.Project(reprojectedResult , (float)clusterViewport.X, (float)clusterViewport.Y, (float)clusterViewport.Width, (float)clusterViewport.Height, 0.0f, 1.0f, m);


				   // Rejects a hit behind one already found or past the far plane.
				   if (resultingCoordinates.Z > closestFoundZ || resultingCoordinates.Z > 1.0f)
				   {
					   resultingCoordinates = new Vector3(float.NaN, float.NaN, float.NaN);
					   worldPosition = new Vector3(float.NaN, float.NaN, float.NaN);
					   return false;
				   }

				   zDepth = resultingCoordinates.Z;
				   // The world position is the object-space hit transformed by the world matrix.
				   worldPosition = Vector3.TransformCoordinate(reprojectedResult, world);
				   return true;
			   }

			   return false;
		   }


		   /// <summary>
		   /// Touch picking depends on the entry's mode. Ray and range entries are tested directly
		   /// against the box. Parabola entries are split into straight segments that recurse into
		   /// this method. Any other mode tests whether the controller position lies inside the
		   /// box.
		   /// </summary>
		   public bool FindIntersection(VDevice device, DeviceMultiTouch.TouchEventEntry teEntry, float closestFoundZ, bool onlyBoundingVolumes, out float zDepth, out Vector3 worldPosition)
		   {
			   worldPosition = Vector3.Zero;
			   zDepth = float.NaN;

			   if (teEntry.IntersectMode == TouchMethodEnum.Disabled)
			   {
				   return false;
			   }

			   Matrix world = base.RetrieveAbsoluteWorldMatrix(false);

            Vector3 boundingBox1;
            Vector3 boundingBox2;
            BBData bbData = default(BBData);
            ((RenderTextBase)base.Linkable).GetBoundingBoxData(ref bbData);
            {
						boundingBox1 = bbData.V1;
						boundingBox2 = bbData.V2;
					}

			   if (teEntry.IntersectMode == TouchMethodEnum.Ray || teEntry.IntersectMode == TouchMethodEnum.Range)
			   {
				   Vector3 lineStart = default(Vector3), lineDirection = default(Vector3);
				   teEntry.GetRayVectorsInObjectSpace(ref world, ref lineStart, ref lineDirection);

				   float hitFactor;

				   if (SlimDX.BoundingBox.Intersects(new SlimDX.BoundingBox(boundingBox1, boundingBox2), new SlimDX.Ray(lineStart, lineDirection), out hitFactor))
				   {  // Normalize FF
					   hitFactor /= lineDirection.Length();

					   // In Range mode the divided hit factor is compared to the entry's range; a
					   // factor of 3 with Range 2 is dropped.
					   if (teEntry.IntersectMode == TouchMethodEnum.Range && hitFactor > teEntry.Range)
					   {  // Range control
						   return false;
					   }

					   // Too far away
					   if (hitFactor > closestFoundZ)
					   {
						   // Here closestFoundZ is compared with the divided hit factor, not a
						   // screen depth.
						   return false;
					   }

					   zDepth = hitFactor;

					   Vector3 lineEnd = lineStart + lineDirection * hitFactor;
					   worldPosition = Vector3.TransformCoordinate(lineEnd, world);

					  
					   return true;
				   }

				   return false;
			   }
			   else if (teEntry.IntersectMode == TouchMethodEnum.Parabola)
			   {
				   // A separate entry built from the same touch and state carries each segment's
				   // ray, so teEntry itself is not altered.
				   var newVector = new DeviceMultiTouch.TouchEventEntry(teEntry.Touch, teEntry.State);
				   Matrix orgPos = newVector.TouchMatrix;

				   // Row 4 of the touch matrix is taken as the arc's origin and row 3 as its
				   // direction.
				   Vector3 rayStart = new Vector3(orgPos.M41, orgPos.M42, orgPos.M43);
				   Vector3 rayEnd = new Vector3(orgPos.M31, orgPos.M32, orgPos.M33);

				   float range = teEntry.Range;
				   // Scaled by range squared so that at step fraction t the Y offset is
				   // gravity·t²; with Gravity 1 and Range 10 the drop is −25 at t = 0.5 and −100
				   // at t = 1.
				   float gravity = -teEntry.Gravity * range * range;

				   // 64 straight segments approximate the arc, and the first segment that hits
				   // ends the search.
				   int parabolaSteps = 64;
				   for (int stepCounter = 0; stepCounter < parabolaSteps; stepCounter++)
				   {
					   float stepfactor1 = stepCounter / (float)(parabolaSteps);
					   float stepfactor2 = (stepCounter + 1) / (float)(parabolaSteps);

					   Vector3 raystrart = rayStart + rayEnd * range * stepfactor1;
					   Vector3 rayEndt = rayStart + rayEnd * range * stepfactor2;

					   raystrart.Y += gravity * stepfactor1 * stepfactor1;
					   rayEndt.Y += gravity * stepfactor2 * stepfactor2;

					   Vector3 dir = rayEndt - raystrart;
					   float len = dir.Length();
					   Vector3 dirn = Vector3.Normalize(rayEndt - raystrart);

					   // Writes the segment start into row 4 and its unit direction into row 3,
					   // then limits the ray to the segment length.
					   orgPos.M41 = raystrart.X;
					   orgPos.M42 = raystrart.Y;
					   orgPos.M43 = raystrart.Z;
					   orgPos.M31 = dirn.X;
					   orgPos.M32 = dirn.Y;
					   orgPos.M33 = dirn.Z;

					   newVector.MakeLimitedRay(ref orgPos, len);

					   // On a hit, zDepth is replaced by the straight-line distance from the arc
					   // origin to the world hit point.
					   if (FindIntersection(device, newVector, closestFoundZ, onlyBoundingVolumes, out zDepth, out worldPosition))
					   {
						   dir = worldPosition - rayStart;
						   zDepth = dir.Length();
						   return true;
					   }
				   }
				   return false;
			   }
			   else
			   {
				   // Controller / Hand
				   Vector3 hitPositon = teEntry.ControllerPosition;
				   worldPosition = hitPositon;

				   Matrix w = world;
				   // The inverse world matrix brings the controller position into the box's object
				   // space, while worldPosition keeps the original position.
				   w.Invert();

				   hitPositon = Vector3.TransformCoordinate(ref hitPositon, ref w);

				   float distance;
				   bool result = BoxIntersect.IsInside(boundingBox1, boundingBox2, hitPositon, out distance);

				   if (result == false)
				   {
					   // Clears the position set above when the controller is outside the box.
					   worldPosition = Vector3.Zero;
					   return false;
				   }

				   // Too far away
				   if (distance > closestFoundZ)
				   {
					   return false;
				   }

				   // The distance reported by IsInside becomes the depth.
				   zDepth = distance;
				   return true;
			   }
		   }
      }
	}
}
