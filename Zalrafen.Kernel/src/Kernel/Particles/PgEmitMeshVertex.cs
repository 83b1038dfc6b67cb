/*
 * Emits particles from the vertices of a mesh built from the selected geometry. Init registers the
 * emitter module with the particle stream and keeps a pointer to its parameter block. It writes
 * the vertex attributes and mesh handle there once. Update rewrites the transform, simulation
 * control, frame and speed only when something changed. The geometry resource is kept across Init
 * calls so it can be reused.
 */
using System.Drawing;

using Zalrafen.Basics;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using Pen = System.Drawing.Pen;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitMeshVertex : PgEmitFixed, IDynamicIcon
	{
		[PropertyGroupOption(
			typeof(PgRectangle),
			typeof(PgRoundedRectangle),
			typeof(PgCube),
			typeof(PgSphere),
			typeof(PgCircle),
			typeof(PgCylinder),
			typeof(PgCone),
			typeof(PgTorus),
			typeof(PgMeshLoader),
			null,
			typeof( PgGeometryProperty ) )]
		[OrdinaryProperty(BGroup = BGroup.A, Sort = 1)]
		protected readonly VGroupProperty<PgGeometryBase> Geometry;
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Min = 0, Default = 0, Step = 1)]
		protected readonly VSingle Frame;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 2, PropertyType = typeof(ParaEmitMeshVertexAttr), Default = (ParaEmitMeshVertexAttr)(1 << 3))]
		protected readonly VInt32 Attributes;
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 3, Default = 0, Step = 0.01f)]
		protected readonly VSingle Speed;
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 4, OldNames="Position")]
		[PropertyGroupOption(
			typeof(PgRefMatrixIdentity),
			typeof(PgRefMatrixManual),
			typeof(PgRefMatrixSimpleScale),
			typeof(PgRefMatrixAnchor),
			typeof(PgRefMatrixTransform),
			typeof(PgRefMatrixProperty)
			)]
		internal readonly VGroupProperty<PgRefMatrix> Transform;

		/// <summary>
		/// Kept between Init calls and handed back to GetGeometry as the previous resource.
		/// </summary>
		private VResMesh GeoResource;

		public override string StaticName
		{
			get { return DN; }
		}

		class Instance : ParticleModuleInstance
		{
			/// <summary>
			/// Points to the parameter block returned by AddModule; writes through it go straight
			/// into that block.
			/// </summary>
			public unsafe ParaEmitMeshVertex* Para;
			/// <summary>
			/// Set through the transform's out argument in Update; while true, Update rewrites the
			/// parameters on every call even when nothing changed.
			/// </summary>
			public bool continuousUpdate;
		}

		public PgEmitMeshVertex(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
			this.Transform.SelectPreset<PgRefMatrixIdentity>(null);
			this.Geometry.SelectPreset<Zalrafen.Basics.PgSphere>(null);
		}

		/// <summary>
		/// Registers the mesh vertex emitter with the mesh of Geometry; the attributes taken from
		/// the vertices are set here only.
		/// </summary>
		internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			var inst = new Instance() { Pg = this };

			System.IntPtr par;
			inst.Module = stream.AddModule(ModuleName.EmitMeshVertex, out par);
			inst.Para = (ParaEmitMeshVertex*)par;
			// Attributes and the mesh handle are written only here, so a change to Geometry or
			// Attributes needs a new Init.
			inst.Para->Attributes = (ParaEmitMeshVertexAttr)Attributes.Value;

			// The previous resource is passed back so the geometry is reused when unchanged.
			GeoResource = Geometry.Value?.GetGeometry(renderer, device, GeoResource);
			inst.Para->MeshHandle = GetMeshHandle(GeoResource);
			return inst;
		}

		internal override unsafe void Update(ParticleModuleInstance geninst, ref Zalrafen.Kernel.Engine.Matrix44A ms2ws, bool matrixchanged)
		{
			var inst = geninst as Instance;
			// Does nothing when no module exists, or when nothing changed and the transform does
			// not ask for continuous updates.
			if (inst.Module == null || !(changedFlag || matrixchanged || inst.continuousUpdate))
				return;

			var m = Transform.Value?.GetMatrixDruingSetup(out inst.continuousUpdate, ref ms2ws);
			// With no transform selected, the matrix falls back to identity.
			inst.Para->Ms2Ws = m ?? Zalrafen.Kernel.Engine.Matrix44A.Identity;
			Control.Value?.Update(&inst.Para->Sim);
			inst.Para->Frame = Frame.Value;
			inst.Para->Speed = Speed.Value;
		}

		internal override void AfterInit(ParticleModuleInstance geninst)
		{
			Hide2((geninst as Instance).Pg.ModuleInfo.Simulation != 0);
		}

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgEmitMeshVertex));
		}
    }
}
