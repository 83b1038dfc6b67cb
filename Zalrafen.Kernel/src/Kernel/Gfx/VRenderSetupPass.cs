/*
 * Applies one render pass's viewport, view and projection modifiers and paints bars over the parts
 * of the pass that fall outside a project rectangle. The constructor runs UpdateModifiers before
 * UpdateBars, because UpdateBars reads the stored definition. SetViewport resets the cached
 * projection values from the nullable properties, then computes and validates the modified
 * viewport. It can also fold pass and machine sub-viewport adjustments into those cached values
 * and the per-viewport dictionaries. GetTransform and SetTransformRef then build projection
 * matrices from the cached values, and NotifyPassDeactivated fills the precomputed bars on the top
 * render target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SlimDX;
using Vector3 = SlimDX.Vector3;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Gfx
{
	//Not public!!!
	internal class VRenderSetupPass : IRenderSetupPass
	{
		/// <summary>
		/// Stays -1 only until the constructor assigns the pass ID; PassID exposes it.
		/// </summary>
		int ID = -1;

		/// <summary>
		/// Set only when the project rectangle misses the pass entirely; NotifyPassActivated then
		/// returns false.
		/// </summary>
		bool clearAll = false;
		Rectangle? barLT;
		Rectangle? barRB;

		RenderChannel channels;
		bool hasModifiers;

		/// <summary>
		/// Each nullable field records whether a modifier is set, and its Value partner holds the
		/// number used in the math. When the modifier is null, the Value partner gets the identity:
		/// zero translation, unit scale, zero rotation.
		/// </summary>
		Vector3? projTrans;
		Vector3 projTransValue;
		Vector3? projScale;
		Vector3 projScaleValue;
		float? projRot;
		float projRotValue;

		Vector3? viewTrans;
		Vector3 viewTransValue;
		Vector3? viewScale;
		Vector3 viewScaleValue;

		Vector3? vpTrans;
		Vector3 vpTransValue;
		Vector3? vpScale;
		Vector3 vpScaleValue;

		/// <summary>
		/// Last machine sub-viewport adjustment; SetTransformRef reapplies it when ProjectionMach
		/// is allowed.
		/// </summary>
		Vector3 machSubVPProjScale = Vector3Ex.One;
		Vector3 machSubVPProjTrans = Vector3Ex.Empty;

		Vector3 passSubVPProjScale = Vector3Ex.One;
		Vector3 passSubVPProjTrans = Vector3Ex.Empty;

		VRenderPassDefinition rpDef;
		/// <summary>
		/// Keyed by the requested sub-viewport. Only the first adjusted value per key is kept,
		/// because later adds are skipped by ContainsKey.
		/// </summary>
		Dictionary<Viewport, Vector3> subVPProjScales = new Dictionary<Viewport, Vector3>(10);
		Dictionary<Viewport, Vector3> subVPProjTrans = new Dictionary<Viewport, Vector3>(10);

		public VRenderSetupPass(RenderChannel channels, VRenderPassDefinition definition, int passID, Rectangle? useProjectRect, int resDivider = 1)
		{
			this.channels = channels;
			this.ID = passID;
			this.ResDivider = resDivider;
			// Must precede UpdateBars, which reads rpDef set here.
			UpdateModifiers(definition);
			UpdateBars(useProjectRect);
		}

		/// <summary>
		/// Bars are made only when the intersection spans the full height (left/right bars) or full
		/// width (top/bottom bars). Example: pass (0,0,1920,1080) and project rect
		/// (240,0,1440,1080) give two 240-wide bars, at x=0 and x=1680, minus the machine offset.
		/// </summary>
		void UpdateBars(Rectangle? useProjectRect)
		{
			if (useProjectRect.HasValue) 
			{
				Rectangle passRect = new Rectangle(rpDef.PassPositionX, rpDef.PassPositionY, rpDef.PassResolutionX, rpDef.PassResolutionY);
				// Subtracting this offset turns pass coordinates into coordinates local to the
				// machine's render target.
				Point machOffset = new Point(rpDef.PassOffsetX + rpDef.MachinePosX, rpDef.PassOffsetY + rpDef.MachinePosY);
				
				Rectangle intersect = Rectangle.Intersect(useProjectRect.Value, passRect);

				if (!intersect.IsEmpty)
				{
					if (intersect != passRect)
					{
						if (intersect.Height == passRect.Height)
						{
							if (intersect.Left > passRect.Left)
								barLT = new Rectangle(passRect.Left - machOffset.X, passRect.Top - machOffset.Y, intersect.Left - passRect.Left, passRect.Height);

							if (passRect.Right > intersect.Right)
								barRB = new Rectangle(intersect.Right - machOffset.X, passRect.Top - machOffset.Y, passRect.Right - intersect.Right, passRect.Height);
						}
						else if (intersect.Width == passRect.Width)
						{
							if (intersect.Top > passRect.Top)
								barLT = new Rectangle(passRect.Left - machOffset.X, passRect.Top - machOffset.Y, passRect.Width, intersect.Top - passRect.Top);

							if (passRect.Bottom > intersect.Bottom)
								barRB = new Rectangle(passRect.Left - machOffset.X, intersect.Bottom - machOffset.Y, passRect.Width, passRect.Bottom - intersect.Bottom);
                        }
					}
				}
				else
				{
					// No overlap: the whole pass becomes a single bar.
					clearAll = true;
					barLT = new Rectangle(passRect.Left - machOffset.X, passRect.Top - machOffset.Y, rpDef.PassResolutionX, rpDef.PassResolutionY);
				}

				// Scales the bars to the reduced render resolution.
				barLT = DivideRect(barLT, ResDivider);
				barRB = DivideRect(barRB, ResDivider, true);
			}
		}

		/// <summary>
		/// Left/top bars keep their start edge, and right/bottom bars keep their far edge so they
		/// stay flush with the target's end. Example with divider 2 and X=1681, W=239: Right 1920
		/// becomes 960, W becomes 119, X becomes 841. A divider of zero throws
		/// DivideByZeroException.
		/// </summary>
		static Rectangle? DivideRect(Rectangle? r, int divider, bool isRB = false)
		{
			if (r != null)
			{
				var rem = r.Value;

				if (isRB)
				{
					int endX = rem.Right / divider;
					int endY = rem.Bottom / divider;
					rem.Width /= divider;
					rem.Height /= divider;
					rem.X = endX - rem.Width;
					rem.Y = endY - rem.Height;
					r = rem;
				}
				else
				{
					int startX = rem.Left / divider;
					int startY = rem.Top / divider;
					rem.Width /= divider;
					rem.Height /= divider;
					rem.X = startX;
					rem.Y = startY;
                    r = rem;
				}
			}

			return r;
		}

		public bool NotifyPassActivated(VRenderSetup renderSetup)
		{
			if(clearAll)
				return false;
			return true;
		}

		/// <summary>
		/// Returns early when the setup, its config or its device is null.
		/// </summary>
		public void NotifyPassDeactivated(VRenderSetup renderSetup)
		{
			if (renderSetup == null)
				return;

			IRenderSetup vrs = renderSetup.RenderSetupConfig;
			VDevice device = renderSetup.Device;
			VRenderSetupMode setupMode = renderSetup.SetupMode;

			if (device == null || vrs == null)
				return;
			// Any exception during the fill is swallowed, so the pass ends without bars.
			try
			{
				var currentRT = renderSetup.Device.VRS.RenderTarget.GetTopRenderTarget();
				if (currentRT != null)
				{
					if (barLT != null || barRB != null)
					{
						// The Begin/End calls bracket every DoColorFill; both bars use the colour
						// value uint.MaxValue.
						EngineApi.BeginColorFill(currentRT.Handle);

						if (barLT != null)
							EngineApi.DoColorFill(new Zalrafen.Kernel.Engine.Rect(barLT.Value), uint.MaxValue );

						if (barRB != null)
							EngineApi.DoColorFill(new Zalrafen.Kernel.Engine.Rect(barRB.Value), uint.MaxValue );


						EngineApi.EndColorFill();
                    }
				}
			}
			catch { }
		}

		
		public int ResDivider { get; set; }

		public RenderChannel Channels
		{
			get	{ return channels; }
			set { channels = value; }
		}

		public Vector3? ProjectionTranslate
		{
			get 
			{ 
				return projTrans; 
			}
			set 
			{ 
				projTrans = value;
				// Assigning null resets the cached value to identity.
				projTransValue = value != null ? value.Value : Vector3.Zero;
			}
		}
		public Vector3? ProjectionScale
		{
			get
			{
				return projScale;
			}
			set
			{
				projScale = value;
				projScaleValue = value != null ? value.Value : Vector3Ex.One;
			}
		}
		public float? ProjectionRotation
		{
			get
			{
				return projRot;
			}
			set
			{
				projRot = value;
				// Stored in degrees; cached in radians (×π/180), so 90 becomes about 1.5708.
				projRotValue = value != null ? value.Value * 0.017453292f : 0;
			}
		}

		public Vector3? ViewTranslate
		{
			get
			{
				return viewTrans;
			}
			set
			{
				viewTrans = value;
				viewTransValue = value != null ? value.Value : Vector3.Zero;
			}
		}
		public Vector3? ViewScale
		{
			get
			{
				return viewScale;
			}
			set
			{
				viewScale = value;
				viewScaleValue = value != null ? value.Value : Vector3Ex.One;
			}
		}

		public Vector3? ViewportTranslate
		{
			get
			{
				return vpTrans;
			}
			set
			{
				vpTrans = value;
				vpTransValue = value != null ? value.Value : Vector3.Zero;
			}
		}
		public Vector3? ViewportScale
		{
			get
			{
				return vpScale;
			}
			set
			{
				vpScale = value;
				vpScaleValue = value != null ? value.Value : Vector3Ex.One;
			}
		}

		public int PassID
		{
			get { return ID; }
		}

		internal VRenderPassDefinition RenderPassDefinition
		{
			get { return rpDef; }
		}

		/// <summary>
		/// Setting the values through the properties also refreshes the cached Value fields.
		/// hasModifiers is only ever raised here, so reapplying an identity definition leaves it
		/// true.
		/// </summary>
		internal void UpdateModifiers(VRenderPassDefinition def)
		{
			ViewportScale = new Vector3(def.VPScaleXModifier, def.VPScaleYModifier, 1);
			if (!ViewportScale.Equals(Vector3Ex.One))
				hasModifiers = true;

			ViewportTranslate = new Vector3(def.VPPositionXModifier, def.VPPositionYModifier, 0);
			if (!ViewportTranslate.Equals(Vector3.Zero))
				hasModifiers = true;

			ProjectionScale = new Vector3(def.ProjScaleXModifier, def.ProjScaleYModifier, 1);
			if (!ProjectionScale.Equals(Vector3Ex.One))
				hasModifiers = true;

			// The look-at modifiers are negated into a projection translation.
			ProjectionTranslate = new Vector3(-def.LookAtXModifier, -def.LookAtYModifier, 0);
			if (!ProjectionTranslate.Equals(Vector3.Zero))
				hasModifiers = true;

			ProjectionRotation = def.RotationModifier;
			// Compared in degrees, before the radian conversion.
			if (ProjectionRotation != 0)
				hasModifiers = true;

			rpDef = def;
		}

		/// <summary>
		/// When the sub-viewport is the base, it is scaled and then shifted by a fraction of the
		/// base size. Example: base 1920×1080, scale 0.5, translate 0.25 gives X=480 and Width=960.
		/// Otherwise the definition computes the rectangle and the pass projection adjustments.
		/// </summary>
		private Viewport GetModifiedViewport(Viewport baseVP, Viewport subVP,
			out Vector3? projScaleAdjustPass, out Vector3? projTransAdjustPass, out Vector3? projScaleAdjustMach, out Vector3? projTransAdjustMach)
		{
			projScaleAdjustPass = null;
			projTransAdjustPass = null;
			projScaleAdjustMach = null; 
			projTransAdjustMach = null; 

			Viewport vp = new Viewport();

			if (subVP.Equals(baseVP))
			{
				vp.X = (int)Math.Round(subVP.X * vpScaleValue.X + baseVP.Width * vpTransValue.X);
				vp.Y = (int)Math.Round(subVP.Y * vpScaleValue.Y + baseVP.Height * vpTransValue.Y);
				vp.Width = (int)Math.Round(subVP.Width * vpScaleValue.X);
				vp.Height = (int)Math.Round(subVP.Height * vpScaleValue.Y);
			}
			else
			{
				Rectangle? r = rpDef.GetVisualPassVP(baseVP, subVP, out projScaleAdjustPass, out projTransAdjustPass);

				if (r != null)
				{
					vp.X = r.Value.X;
					vp.Y = r.Value.Y;
					vp.Width = r.Value.Width;
					vp.Height = r.Value.Height;
				}
				else
				{
					// Without a visual rectangle, a 1×1 viewport at the sub-viewport's position is
					// used.
					vp = subVP;
					vp.Width = 1;
					vp.Height = 1;
				}

				// Called for its machine projection adjustments returned through the out
				// parameters.
				Rectangle? rm = rpDef.GetVisualMachineVP(baseVP, subVP, out projScaleAdjustMach, out projTransAdjustMach);
			}
			return vp;
		}

		/// <summary>
		/// Rejects a negative origin or non-positive size. An overshoot of exactly one pixel is
		/// trimmed from the size, or from the origin when the size is 1. Example: base width 1920
		/// with X=960, W=961 ends at 1921, so Width becomes 960.
		/// </summary>
		private static Viewport? ValidateVP(Viewport baseVP, Viewport subVP)
		{
			if (baseVP.X < 0 || baseVP.Y < 0 || baseVP.Width <= 0 || baseVP.Height <= 0)
				return null;

			if (subVP.X < 0 || subVP.Y < 0 || subVP.Width <= 0 || subVP.Height <= 0)
				return null;

			Viewport vp = subVP;

			if (subVP.X + subVP.Width > baseVP.Width || subVP.Y + subVP.Height > baseVP.Height)
			{
				if ( ((subVP.X + subVP.Width) > (baseVP.X + baseVP.Width + 1)) )
					return null;

				if ( (subVP.X + subVP.Width) == (baseVP.Width + 1) )
				{
					if (vp.Width > 1)
						vp.Width -= 1;
					else if (vp.X > 0)
						vp.X -= 1;
				}

				if (((subVP.Y + subVP.Height) > (baseVP.Y + baseVP.Height + 1)))
					return null;

				if ((subVP.Y + subVP.Height) == (baseVP.Height + 1))
				{
					if (vp.Height > 1)
						vp.Height -= 1;
					else if (vp.Y > 0)
						vp.Y -= 1;
				}
			}
			
			return vp;
		}

		/// <summary>
		/// Restores the cached values from the properties. .Value throws if either property is
		/// null, which UpdateModifiers prevents.
		/// </summary>
		public void ClearSubViewportProjectionModifiers()
		{
			subVPProjScales.Clear();
			subVPProjTrans.Clear();

			projScaleValue = ProjectionScale.Value;
			projTransValue = ProjectionTranslate.Value;
		}

		/// <summary>
		/// Scale multiplies into the cached scale, while translation replaces the cached
		/// translation, scaled by the already updated scale. Example: scale (2,2) with sub scale
		/// (0.5,1) gives (1,2); then sub translate (0.3,0.1) gives (0.3,0.2).
		/// </summary>
		private void AdjustPassProjModifiers(Vector3? subProjScale, Vector3? subProjTrans, Viewport vp)
		{
			if (subProjScale != null)
			{
				passSubVPProjScale = subProjScale.Value;
				projScaleValue.X *= subProjScale.Value.X;
				projScaleValue.Y *= subProjScale.Value.Y;

				if(!subVPProjScales.ContainsKey(vp))
					subVPProjScales.Add(vp, projScaleValue);
			}

			if (subProjTrans != null)
			{
				passSubVPProjTrans = subProjTrans.Value;
				projTransValue.X = projScaleValue.X * subProjTrans.Value.X;
				projTransValue.Y = projScaleValue.Y * subProjTrans.Value.Y;

				if (!subVPProjTrans.ContainsKey(vp))
					subVPProjTrans.Add(vp, projTransValue);
			}
		}

		/// <summary>
		/// A null input resets the stored machine adjustment to identity. The cached values are
		/// overwritten only when overrideBase is set, and scale is replaced rather than multiplied.
		/// </summary>
		private void AdjustMachProjModifiers(Vector3? subProjScale, Vector3? subProjTrans, bool overrideBase)
		{
			if (subProjScale != null)
			{
				machSubVPProjScale = subProjScale.Value;

				if (overrideBase)
				{
					projScaleValue.X = machSubVPProjScale.X;
					projScaleValue.Y = machSubVPProjScale.Y;
				}
			}
			else
				machSubVPProjScale = Vector3Ex.One;

			if (subProjTrans != null)
			{
				machSubVPProjTrans = subProjTrans.Value;

				if (overrideBase)
				{
					projTransValue.X = projScaleValue.X * machSubVPProjTrans.X;
					projTransValue.Y = projScaleValue.Y * machSubVPProjTrans.Y;
				}
			}
			else
				machSubVPProjTrans = Vector3Ex.Empty;
		}

		/// <summary>
		/// Applies the modified projection or view only when the matching manipulator flag is
		/// allowed and a modifier exists; otherwise the given matrix is pushed unchanged.
		/// </summary>
		void IRenderSetupPass.SetTransformRef(VDevice vDevice, TransformState t, RenderSetupManipulator allowedSetup, ref SlimDX.Matrix m)
		{
			if (t == TransformState.SlimDxProjection && allowedSetup.HasFlag(RenderSetupManipulator.BaseProjection))
			{
				if (projScale != null || projTrans != null)
				{
					if (allowedSetup.HasFlag(RenderSetupManipulator.ProjectionMach))
						AdjustMachProjModifiers(machSubVPProjScale, machSubVPProjTrans, true);

					// A null viewport means the cached values are used, not the per-viewport
					// dictionaries.
					SlimDX.Matrix m2 = ((IRenderSetupPass)this).GetTransform(m, t, null);
					vDevice.GfxState.SetCs2Ss(ref m2);
					return;
				}
			}

			if (t == TransformState.SlimDxView && allowedSetup.HasFlag(RenderSetupManipulator.BaseView))
			{
				if (viewScale != null || viewTrans != null)
				{
					SlimDX.Matrix m2 = ((IRenderSetupPass)this).GetTransform(m, t, null);
					vDevice.GfxState.SetWs2Cs(ref m2);
					return;
				}
			}
			
			switch (t)
			{
				case TransformState.SlimDxView:
					vDevice.GfxState.SetWs2Cs(ref m);
					break;
				case TransformState.SlimDxProjection:
					vDevice.GfxState.SetCs2Ss(ref m);
					break;
				case TransformState.SlimDxWorld:
					vDevice.GfxState.SetMs2Ws(ref m);
					break;
				default:
					// Only world, view and projection are supported; any other state is logged.
					Zalrafen.Kernel.VLog.Error("Engine5", "SlimdX matrix set", Zalrafen.Kernel.VPopup.Always);
					break;
			}
		}

		/// <summary>
		/// Projection result is base × Scale × Translate, then RotationZ × that product when
		/// rotation is non-zero. The view gets the same scale-then-translate without rotation. Any
		/// other state returns the base unchanged.
		/// </summary>
		SlimDX.Matrix IRenderSetupPass.GetTransform(SlimDX.Matrix baseTransform, TransformState t, Viewport? viewport)
		{
			if (projScale != null || projTrans != null)
			{
				if (t == TransformState.SlimDxProjection)
				{
					Vector3 projScaleValue = this.projScaleValue;
					Vector3 projTransValue = this.projTransValue;
					
					if (viewport != null)
					{
						// TryGetValue writes a default on a miss, so the cached value is
						// reassigned.
						if (!subVPProjScales.TryGetValue(viewport.Value, out projScaleValue))
							projScaleValue = this.projScaleValue;

						if (!subVPProjTrans.TryGetValue(viewport.Value, out projTransValue))
							projTransValue = this.projTransValue;
					}

					SlimDX.Matrix result;

					SlimDX.Matrix m = SlimDX.Matrix.Scaling(projScaleValue);
					SlimDX.Matrix m2 = SlimDX.Matrix.Translation(projTransValue);
					SlimDX.Matrix m3 = SlimDX.Matrix.Multiply(m, m2);

					SlimDX.Matrix.Multiply(ref baseTransform, ref m3, out result);

					if (projRotValue != 0)
					{
						baseTransform = result;	
						SlimDX.Matrix.RotationZ(projRotValue, out m);
						SlimDX.Matrix.Multiply(ref m, ref baseTransform, out result);
					}
					
					return result;
				}
			}

			if (viewScale != null || viewTrans != null)
			{
				if (t == TransformState.SlimDxView)
				{
					SlimDX.Matrix result;

					SlimDX.Matrix m = SlimDX.Matrix.Scaling(viewScaleValue);
					SlimDX.Matrix m2 = SlimDX.Matrix.Translation(viewTransValue);
					SlimDX.Matrix m3 = SlimDX.Matrix.Multiply(m, m2);

					SlimDX.Matrix.Multiply(ref baseTransform, ref m3, out result);
					return result;
				}
			}

			return baseTransform;
		}

		/// <summary>
		/// The cached projection values are reset first so adjustments from an earlier sub-viewport
		/// do not accumulate. The adjustments are keyed by the requested vp, matching later
		/// GetTransform lookups, and they still apply when validation rejects the viewport.
		/// </summary>
		void IRenderSetupPass.SetViewport(VDevice vDevice, Viewport baseVP, Viewport vp, bool allowSetup, bool adjustModifiers)
		{
			if (allowSetup && (vpTrans != null || vpScale != null))
			{
				projScaleValue = ProjectionScale.Value;
				projTransValue = ProjectionTranslate.Value;

				Vector3? projScaleAdjustPass, projTransAdjustPass, projScaleAdjustMach, projTransAdjustMach;

				Viewport vp2 = GetModifiedViewport(baseVP, vp, 
					out projScaleAdjustPass, out projTransAdjustPass, out projScaleAdjustMach, out projTransAdjustMach);

				Viewport? vp3 = ValidateVP(baseVP, vp2);

				if (adjustModifiers)
				{
					AdjustPassProjModifiers(projScaleAdjustPass, projTransAdjustPass, vp);
					AdjustMachProjModifiers(projScaleAdjustMach, projTransAdjustMach, false);
				}

				// ValidateVP returns null for a rejected viewport, and no viewport is set then.
				if (vp3 != null)
				{
					Rect vp4 = Rect.FromSize(vp3.Value.X, vp3.Value.Y, vp3.Value.Width, vp3.Value.Height);
					EngineApi.SetViewport(ref vp4);
				}
			}
			else
			{
				// No viewport modifiers: the viewport is set as given.
				Rect vp2 = Rect.FromSize(vp.X, vp.Y, vp.Width, vp.Height);
				EngineApi.SetViewport(ref vp2);
			}
		}
		
		/// <summary>
		/// Returns the modified viewport without validation or projection adjustments.
		/// </summary>
		Viewport IRenderSetupPass.GetViewport(Viewport baseViewport, Viewport subViewport)
		{
			Vector3? a, b, c, d;
			return GetModifiedViewport(baseViewport, subViewport, out a, out b, out c, out d);
		}

		bool IRenderSetupPass.IsViewportModified()
		{
			// Uses the cached values, so a null modifier counts as unmodified.
			return (vpScaleValue.X != 1) || (vpScaleValue.Y != 1) || (vpTransValue.X != 0) || (vpTransValue.Y != 0);
		}

		bool IRenderSetupPass.HasModifiers
		{
			get { return hasModifiers; }
		}
	   
		/// <summary>
		/// Builds the scale and offset that stretch vp over the base viewport's clip space and
		/// writes them into the cached projection values. Example: base 1920×1080 and vp
		/// (960,0,960,1080) give scale (2,1) and translate (-0.5,0). The cached translation becomes
		/// (-1,0) after scaling.
		/// </summary>
		void IRenderSetupPass.ModifyProjectionModifiers(Viewport baseVP, Viewport vp)
		{
			if (vpTrans != null || vpScale != null)
			{
				float scaleX		 = baseVP.Width / (float)vp.Width;
				float scaleY		 = baseVP.Height / (float)vp.Height;
				float translateX	= (((vp.X - baseVP.X) * 2 + vp.Width) / (float)baseVP.Width) - 1;
				float translateY	= (((vp.Y - baseVP.Y) * 2 + vp.Height) / (float)baseVP.Height) - 1;
				Vector3 projScaleValuePass = new Vector3(scaleX, scaleY, 1);
				Vector3 projTransValuePass = new Vector3(-translateX, translateY, 0);

				AdjustMachProjModifiers(projScaleValuePass, projTransValuePass, true);
			}
		}
	}
}
