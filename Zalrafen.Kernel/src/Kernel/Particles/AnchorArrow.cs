/*
 * A scene component that draws arrows as extruded tubes with optional tip meshes, fed by an
 * exchangeable source group, either anchors or a spline path. Validation copies properties into
 * fields and, on any group A change, tears down and rebuilds the particle engine. During the
 * rebuild the source adds its emitter module first, and then the extruder module is added and
 * configured. OnFrame refreshes the source data and extruder parameters through Update, advances
 * the engine by the cluster clock delta, and renders only when arrows exist and the profile is
 * enabled. A runlevel exit or disposal releases the engine and geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Basics;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public unsafe partial class AnchorArrow : VSingleLinkable, IRunlevel, IDynamicIcon, IUriLoader, IDoNotOptimize
	{
		
		[OrdinaryProperty(BGroup = BGroup.A, Sort = 10, Group = 1)]
		[PropertyGroupOption(typeof(PgArrowSourceAnchor), typeof(PgArrowSourceSplinePath))]
		protected VGroupProperty<PgArrowSourceBase> Source;
		PgArrowSourceBase source;


		/// <summary>
		/// The editor allows up to 65536, but ValidateComponent2 clamps the value in use to
		/// 3..1024.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.A, Sort = 21, Group = 2, Category = "Shaft", Min = 1, Max = 65536, Default = 100, Step = 1)]
		protected VInt32 Tesselate;
		int tesselate;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Group = 2, Category = "Shaft", Min = 0.0f, Max = 100f, Default = 100, Step = 0.1f, Percentage = true)]
		protected VSingle ShaftLength;
		float shaftLength;
		
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 3)]
		[PropertyGroupOption(typeof(PgExtruderProfileNone), typeof(PgExtruderProfileStandard))]
		protected VGroupProperty<PgExtruderProfile> Profile;
		PgExtruderProfile profile;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 32, Group = 4)]
		[PropertyGroupOption(typeof(PgExtruderMeshNone), typeof(PgExtruderMeshStandard))]
		protected VGroupProperty<PgExtruderMesh> Tip;
		PgExtruderMesh tipMesh;


		ParticleEngine PSys;
		ParticleStream Stream;
		ParticleModule Extruder;
		/// <summary>
		/// One frame per arrow or spline segment, filled by the source; null when there is no tip
		/// mesh or no arrows.
		/// </summary>
		Zalrafen.Kernel.Engine.Matrix44A[] TipMatrices;
		ParaWriteExtruder* ExtruderPara;


		/// <summary>
		/// Registration with the runlevels happens once per instance, on the first InitSystem.
		/// </summary>
		bool registeredRunlevel = false;

		GeometryHandle Geo;
		float secondsPerFrame;
		bool hasArrows;

		/// <summary>
		/// MaxValue marks that no frame has been seen yet.
		/// </summary>
		private ulong oldClusterclock = ulong.MaxValue;
		private float funcTime = -1.0f;

		protected override BGroup InputGroups { get { return BGroup.A	| BGroup.B|BGroup.PG; } }

		public AnchorArrow(VSite site, string name)
			: base(site, name)
		{
			// Default setup is a standard profile, a standard tip and the anchor source; the
			// spline alias overrides two of these after creation.
			Profile.SelectPreset<PgExtruderProfileStandard>();
			Tip.SelectPreset<PgExtruderMeshStandard>();
			Source.SelectPreset<PgArrowSourceAnchor>();

			__RefreshProperties();
		}

		protected override void Dispose(bool disposing)
		{
			ExitSystem();

			base.Dispose(disposing);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			var version = deserializer.ReadVersion(1);
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			__RefreshProperties();
		}

		private void InitSystem(float framerate)
		{
			if (!registeredRunlevel)
			{
				Zalrafen.Kernel.Sys.Runlevels.Register(this);
				registeredRunlevel = true;
			}

			// The previous engine and geometry are released first, so repeated validations do not
			// stack systems.
			ExitSystem();

			PSys = new ParticleEngine();
			Stream = PSys.AddStream(10000);
			Geo = EngineApi.CreateGeometry();


			// The source's emitter module is added before the extruder module.
			source.CreateParticleStream(Stream);

			System.IntPtr dataptr2;
			Extruder = Stream.AddModule(ModuleName.PKSYS_MODID_EMITSPLINE, out dataptr2);
			ExtruderPara = (ParaWriteExtruder*)dataptr2;


			// Extruder defaults; the profile and the source overwrite some of them, and Update
			// resizes MaxSegments.
			ExtruderPara->TwirlFromAmount = 0;
			ExtruderPara->MaxSegments = 200;
			ExtruderPara->Interpolation = 2;
			ExtruderPara->EnableExtruder = 1;

			ExtruderPara->Diameter = 0.1f;
			ExtruderPara->FormTesselate = 4;
			ExtruderPara->FormMode = ParaWriteExtruderBevel.None;
			ExtruderPara->BevelCount = 4;
			ExtruderPara->BevelSize = 0.0f;
			ExtruderPara->ScaleTextureU = 1.0f;
			ExtruderPara->ScaleTextureV = 1.0f;
			ExtruderPara->EnableSlicer = 1;

			ExtruderPara->SlicerSegments = 0;
			ExtruderPara->MaxMeshCount = 0;
			ExtruderPara->MiddleMesh = 0;
			ExtruderPara->MiddleMeshStep = 1;
			ExtruderPara->FirstMesh = 0;
			ExtruderPara->LastMesh = 0;

			// Lets the source set Interpolation and, for anchors, the shaft shortening.
			source.SetExtruderPara(ExtruderPara);

			Zalrafen.Kernel.Engine.Matrix44A m1 = Zalrafen.Kernel.Engine.Matrix44A.Identity;
			// With updatedata false only the profile is applied; the source data waits for the
			// next Update that passes true.
			Update(ref m1, false);
			PSys.Prepare();

			secondsPerFrame = 1.0f / framerate;
			PSys.Update(secondsPerFrame, 1);
		}


		private void Update(ref Zalrafen.Kernel.Engine.Matrix44A ms2ws, bool updatedata = true)
		{
			if (profile != null)
			{
				profile.Update(ExtruderPara);
			}

			if (updatedata && source != null)
			{
				// This is the number of arrows for the anchor source, or the spline segment count
				// for the path source.
				int segmentCount = source.Update(ref ms2ws);
				hasArrows = (segmentCount > 0);
				if (!hasArrows)
				{
					TipMatrices = null;
				}

				// Sized from the tesselation: tesselate 100 and 3 segments give (200 + 2) * 3 =
				// 606; zero segments give zero.
				ExtruderPara->MaxSegments = (tesselate * 2 + 2) * segmentCount;
				ExtruderPara->PathTesselate = tesselate;
				// Already clamped to 0..100 in ValidateComponent2.
				ExtruderPara->SlicerPercentage = shaftLength;
				// Called after the common fields are written, so the source's values are the last
				// written.
				source.SetExtruderPara(ExtruderPara);


			}
		}

		private void ExitSystem()
		{
			// Each release checks its state first, so a second call finds nothing to release.
			if (PSys != null) { PSys.Exit(); }
			PSys = null;

			if (Geo.IsValid) { EngineApi.DestroyGeometry(Geo); }
			Geo.Clear();

		}


		static Tools.PerfMon.Token ParticleCalcToken = new Zalrafen.Kernel.Tools.PerfMon.Token("ParticleCalc", (255U << 24) + (160 << 16) + (80 << 8));
		public static Tools.PerfMon.Token ParticleRenderToken = new Zalrafen.Kernel.Tools.PerfMon.Token("ParticleRender", (255U << 24) + (176 << 16) + (64 << 8) + 128);

		void OnFrame(ulong clusterclock, GfxState mtrl, GfxState tubemtrl , GfxState capmtrl, ref Zalrafen.Kernel.Engine.Matrix44A ms2ws, bool matrixChanged, int absNodeId)
		{
			using (ParticleCalcToken.MeasureCpuAndGpuImportant)
			{
				// The first frame counts as a delta of 1; later deltas are the cluster clock
				// difference, capped at 100 so a long stall advances the simulation by at most
				// 100.
				int deltaMillies = 1;
				if (oldClusterclock != ulong.MaxValue)
				{
					deltaMillies = (int)(clusterclock - oldClusterclock);
					deltaMillies = Math.Min(deltaMillies, 100);
				}

				oldClusterclock = clusterclock;

				Update(ref ms2ws);

				// An unchanged clock gives a zero delta and skips compute; compute is also skipped
				// when there are no arrows.
				if (deltaMillies > 0 && hasArrows)
				{
					PSys.Compute(clusterclock, deltaMillies, funcTime);
				}
			}

			if (hasArrows)
			{
				// A missing or disabled profile skips rendering.
				if (profile?.IsEnabled ?? false)
				{
					using (ParticleRenderToken.MeasureCpuAndGpuImportant)
					{
						// Tube and cap materials are written every frame; a null material becomes
						// a zero pointer.
						ExtruderPara->GfxStateTube = tubemtrl != null ? tubemtrl.GetPrivateIntPtr() : IntPtr.Zero;
						ExtruderPara->GfxStateCap = capmtrl != null ? capmtrl.GetPrivateIntPtr() : IntPtr.Zero;

						PSys.Render(mtrl, absNodeId);
					}
				}
			}
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.B) != 0)
			{
				profile = Profile.Value;
				shaftLength = Misc.Clamp(ShaftLength.Value, 0, 100);
			}

			if ((groups & BGroup.A) != 0)
			{
				// Group B is handled first, so the profile is current when the update inside
				// InitSystem applies it.
				tesselate = Misc.Clamp(Tesselate.Value, 3, 1024);
				tipMesh = Tip.Value;
				source = Source.Value;
				// Any group A change rebuilds the whole particle system.
				InitSystem(renderer.ClusterClock.FPS);
			}

			return groups;
		}

		#region IRunlevel Members

		Runlevel IRunlevel.Filter { get { return Runlevel.Resource; } }
		RunlevelPriority IRunlevel.Priority { get { return RunlevelPriority.Normal; } }

		void IRunlevel.OnInit(Runlevel level) { }
		bool IRunlevel.OnExit(Runlevel level)
		{
			// Invalidating group A makes the next validation rebuild the system that is torn down
			// here.
			Invalidate(BGroup.A);
			ExitSystem();
			return false;
		}

		#endregion

		#region CreateAbsNode

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		class ABS : AbsNode, IAbsWorld
		{
			AnchorArrow root;
			Zalrafen.Kernel.Engine.Matrix44A ms2ws;
			bool matrixChanged = false;
			int absNodeId;

			public ABS(AnchorArrow _root)
				: base(_root)
			{
				this.root = _root;
			}

			#region IAbsWorld Members

			SlimDX.Matrix IAbsWorld.WorldMatrix { get { return World.WorldMatrix; } }

			GeoSystem IAbsWorld.GetGeoSystem { get { return null; } }


			void IAbsWorld.ApplyWorld(VDevice device) { World.ApplyWorld(device); }

			#endregion

			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				// Runs only when the world is invalid and the node is not manually blocked.
				if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveWorld) != 0)
				{
					matrixChanged = true;
					SlimDX.Matrix worldMatrix = World.WorldMatrix;
					this.ms2ws = Zalrafen.Kernel.Engine.Matrix44A.FromSlim(ref worldMatrix);
					// Linear search for this node's position among the root's abs nodes; absNodeId
					// keeps its old value if no match is found.
					for (int i = 0; i < root.AbsNodes.Nodes.Length; i++)
					{
						if (root.AbsNodes.Nodes[i] == this)
						{
							absNodeId = i;
							break;
						}
					}
					InvalidateWorld();
				}
			}
		}


		#endregion

		#region IDynamicIcon

		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			int staticVariantNumber = 0;
			// Icon variant 1 for a spline path source, 0 for any other source.
			if (source is PgArrowSourceSplinePath)
			{
				staticVariantNumber = 1;
			}
			return classIconProvider.GetClassIcon(GetType(), staticVariantNumber);
		}

		#endregion

		#region IUriLoader

		System.Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
		{
			List<System.Uri> uris = new List<System.Uri>();
			GetResourceURIsFromPropertyGroups(uriManager, context, uris);

			return uris.ToArray();

		}

		bool IUriLoader.SetNewUri(System.Uri newUri, System.Uri oldUri, bool test)
		{
			// A test call changes nothing, and the method reports success either way.
			if (!test)
				ReplaceURIsInPropertyGroups(oldUri, newUri);
			return true;
		}

		#endregion

		#region IDoNotOptimize Members

		public OptimzationBanReason GetReason()
		{
			return OptimzationBanReason.Rendering;
		}

		#endregion

		#region Aliases

		[MetaData]
		public class AliasAnchorArrowTB : VComponentAlias<AnchorArrow>
		{
			public AliasAnchorArrowTB()
			{
			}
		}

		[MetaData]
		public class AliasSplinePathArrow : VComponentAlias<AnchorArrow>
		{
			public AliasSplinePathArrow()
			{
			}

			protected override void OnInstanceCreated(AnchorArrow c)
			{
				// Switches to the spline source and turns off the tip mesh, collapsing its group.
				c.Source.SelectPreset<PgArrowSourceSplinePath>().Collapsed = false;
				c.Tip.SelectPreset<PgExtruderMeshNone>().Collapsed = true;
			}
		}

		#endregion
	}
}
