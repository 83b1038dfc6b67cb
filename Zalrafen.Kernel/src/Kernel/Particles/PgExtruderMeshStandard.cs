/*
 * Supplies one mesh slot of an extruder. Validation caches a geometry, turns it into a mesh
 * handle, and caches a reference matrix and a material. Update then hands those cached values to
 * the caller through out parameters. Group A validation refreshes only the mesh and group B only
 * the matrix and material, so either can be refreshed without the other. The base validation runs
 * after both.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Basics;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgExtruderMeshStandard : PgExtruderMesh
    {
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 01)]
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
            typeof(PgGeometryProperty)
        )]
        protected VGroupProperty<PgGeometryBase> Mesh;

        /// <summary>
        /// Derived from Geometry in each group A validation and returned unchanged as the mesh
        /// output of Update.
        /// </summary>
        uint meshHandle;
        VResMesh Geometry;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 02, Group = 02)]
        [PropertyGroupOption(
            typeof(PgRefMatrixIdentity),
            typeof(PgRefMatrixManual),
            typeof(PgRefMatrixSimpleScale),
            typeof(PgRefMatrixTransform),
            typeof(PgRefMatrixProperty)
        )]
        protected VGroupProperty<PgRefMatrix> Matrix;
        /// <summary>
        /// Cached in group B validation. When null, Update leaves the output matrix at identity and
        /// does not touch continuousupdate.
        /// </summary>
        PgRefMatrix matrix;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 03, Group = 03)]
        [PropertyGroupOption("none",
            typeof(PgMaterialDefinition),
            typeof(PgMaterialDefinitionProperty)
            )]
        protected VGroupProperty<PgMaterialDefinitionSource> Material;
        IMaterialDefinition material;


        public override string StaticName
        {
            get
            {
                return DN;
            }
        }

        public override string DisplayName
        {
            get
            {
                return DN;
            }
        }


        public PgExtruderMeshStandard(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
            // New slots start with an identity reference matrix and an expanded cone as the mesh.
            Matrix.SelectPreset<PgRefMatrixIdentity>();
            Mesh.SelectPreset<PgCone>().Collapsed = false;
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                Mesh.Validate(renderer, device);
                // With no geometry source selected, Geometry becomes null rather than keeping the
                // previous mesh.
                Geometry = Mesh.Value != null ? Mesh.Value.GetGeometry(renderer, device, null) : null;
                meshHandle = PgParticleModule.GetMeshHandle(Geometry);
            }
            if (groups.HasFlag(BGroup.B))
            {
                matrix = Matrix.Value;
                material = Material.Value != null ? Material.Value.MaterialDefinition : null;
            }

            base.Validate(renderer, device, ref groups);
        }

        internal unsafe override void Update(ParaWriteExtruder * para, out uint meshout, out Matrix44A matrixout, out IMaterialDefinition mtrl, ref bool continuousupdate, ref Matrix44A ms2ws)
        {
            meshout = meshHandle;
            // Identity is the fallback when no matrix source is cached or the source yields no
            // matrix.
            matrixout = Matrix44A.Identity;
            mtrl = material;
            
            if (matrix != null)
            {
                // Because continuousupdate is passed as an out argument, the matrix source
                // overwrites the caller's flag whenever this branch runs. It may also adjust the
                // caller's ms2ws.
                Matrix44A? mat = matrix.GetMatrixDruingSetup(out continuousupdate, ref ms2ws);
                if (mat.HasValue)
                {
                    matrixout = mat.Value;
                }
            }
        }
     }
}
