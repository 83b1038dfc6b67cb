
/*
 * Configures a native collision-plane particle module and draws a grid gizmo that shows the plane.
 * Init registers the module, writes Mode and EventEnable, and calls Hide so the editor shows only
 * the properties that apply. Update recopies the plane's center, angles, invert flag and
 * elasticity when changedFlag is set. The editable angles are in degrees: Update hands the module
 * fractions of a full turn, while RenderGizmos converts them to radians for its matrix.
 */
namespace Zalrafen.Kernel.Particles
{
    using System;

    [Zalrafen.Kernel.MetaData]
    public class PgAnimCollisionPlane : PgParticleModule, Zalrafen.Kernel.CModel.IDynamicIcon
    {
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 10, Group = 1, Default = 0.0f, Step = 0.1f)]
        protected CModel.VSingle CenterX;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 11, Group = 1, Default = 0.0f, Step = 0.1f )]
        protected CModel.VSingle CenterY;
            
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 12, Group = 1, Default = 0.0f, Step = 0.1f )]
        protected CModel.VSingle CenterZ;


        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 20, Group = 2, Default = 0.0f, Step = 0.1f) ]
        protected CModel.VSingle Inclination;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 21, Group = 2, Default = 0.0f, Step  = 0.1f) ]
        protected CModel.VSingle Azimut;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 21, Group = 2, Default = false )]
        protected CModel.VBoolean Invert;


        /// <summary>
        /// Defaults to Kill. The int written to Para.Mode is the ModeEnum value, 0 or 1.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 30, Group = 3, Default = ModeEnum.Kill, PropertyType = typeof( ModeEnum ) )]
        protected CModel.VInt32 Mode;

        /// <summary>
        /// Bounded to 0..1, and written to the module on each Update pass even while hidden.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 31, Group = 3, Default = 1.0f, Step = 0.02f, Min = 0.0f, Max = 1.0f)]
        protected CModel.VSingle Elasticity;

        /// <summary>
        /// The Editor attribute names its designer editor type by string, not by type reference.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 40, Group = 3, Default = "LinkName" ),
        System.ComponentModel.Editor( "Zalrafen.Designer.ParticleStreamNameTypeEditor, Zalrafen.Designer", typeof( System.Drawing.Design.UITypeEditor ) )]
        protected CModel.VString EventName;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 41, Group = 3, Default = false )]
        protected CModel.VBoolean EventEnable;


        public override string StaticName { get { return DN; } }
        /// <summary>
        /// Elasticity starts hidden to match the default Kill mode, until Hide recomputes it.
        /// </summary>
        public PgAnimCollisionPlane( Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset )
            : base( groupProperty, preset )
        {
            Elasticity.Hidden = true;
        }

        /// <summary>
        /// Restores the same hidden state after loading, whatever Mode was loaded; the next Hide
        /// call sets it from the actual Mode.
        /// </summary>
        protected override void OnDeserialization( object sender )
        {
            Elasticity.Hidden = true;
        }

        /// <summary>
        /// Registers the collision module; Mode is set here only, Elasticity is shown for the
        /// bounce mode and EventName while events are enabled.
        /// </summary>
        unsafe internal override ParticleModuleInstance Init( ParticleStream stream, Gfx.VRenderer renderer, Gfx.VDevice device )
        {
            var inst = new Instance() { Pg = this };

            IntPtr par;
            inst.Module = stream.AddModule( ModuleName.AnimCollisionPlane, out par );
            inst.Para = (ParaAnimCollisionPlane*)par;
            (*inst.Para).Mode = Mode.Value;
            (*inst.Para).EventEnable = EventEnable.Value ? 1 : 0;

            // Hide runs after the values are written, so the editor's visibility follows the Mode
            // and EventEnable just stored.
            Hide( inst );
            return inst;
        }

        /// <summary>
        /// Runs only on changedFlag. Angles arrive as fractions of a turn, so an Azimut of 90
        /// becomes 0.25, and Invert arrives as 1 or 0.
        /// </summary>
        unsafe internal override void Update( ParticleModuleInstance geninst, ref Engine.Matrix44A ms2ws, bool matrixchanged )
        {
            var inst = geninst as Instance;
            if( inst.Module != null && changedFlag )
            {
                (*inst.Para).Translate.Set( CenterX.Value, CenterY.Value, CenterZ.Value );
                (*inst.Para).Inclination = Inclination.Value / 360.0f;
                (*inst.Para).Azimut = Azimut.Value / 360.0f;
                (*inst.Para).Invert = Invert.Value?1:0;

                (*inst.Para).Elasticity = Elasticity.Value;
            }
        }

        /// <summary>
        /// Builds the gizmo from the same properties Update reads. Angles in degrees become
        /// radians, for example 90 / 180 * π = π/2, and the center goes into the matrix's l row.
        /// The result is combined with ms2ws before the grid is drawn.
        /// </summary>
        internal override void RenderGizmos( ParticleModuleInstance geninst, Gfx.VRenderer renderer, Gfx.VDevice device, ref Engine.Matrix44A ms2ws )
        {
            Engine.Matrix44A m = Engine.Matrix44A.EulerXYZ( Inclination.Value / 180.0f * (float)Math.PI, Azimut.Value / 180.0f * (float)Math.PI, 0.0f );
            m.l.Set( CenterX.Value, CenterY.Value, CenterZ.Value );

            m = Engine.Matrix44A.Mul( ref ms2ws, ref m );

            device.gizmoRenderer.Render( Gfx.GizmoRenderer.ObjectId.Grid, ref m );
        }

        /// <summary>
        /// Keeps Elasticity visible only in Bounce mode and EventName only while EventEnable is
        /// set. The editor is refreshed only when visibility actually changes, which avoids
        /// redundant refreshes.
        /// </summary>
        void Hide( Instance inst )
        {
            // Any mode other than Kill shows Elasticity.
            var hide = Mode.Value == (int)ModeEnum.Kill;
            if( Elasticity.Hidden != hide )
            {
                Elasticity.Hidden = hide;
                // GLOBALBRIDGE may be null; the Hidden flag still changes and only the editor
                // refresh is skipped.
                Global.GLOBALBRIDGE?.RefreshEditors( Elasticity, false );
            }
            var hideEvent = !EventEnable.Value;
            if( EventName.Hidden != hideEvent )
            {
                EventName.Hidden = hideEvent;
                Global.GLOBALBRIDGE?.RefreshEditors( EventName, false );
            }
        }

        unsafe private class Instance : ParticleModuleInstance
        {
            unsafe public ParaAnimCollisionPlane* Para;
        }

        /// <summary>
        /// These numeric values are what Init stores in Para.Mode.
        /// </summary>
        public enum ModeEnum
        {
            Kill = 0,
            Bounce = 1,
        }


        public System.Drawing.Image GetImage( CModel.IClassIconProvider classIconProvider, Gfx.VRenderer renderer )
        {
            return classIconProvider.GetClassIcon( typeof( PgAnimCollisionPlane ) );
        }

        /// <summary>
        /// Adds EventName only when the module is enabled and that property is visible (events
        /// enabled). A null name is skipped.
        /// </summary>
        internal override void AllLinkNames( System.Collections.Generic.List<string> names )
        {
            // if we are not enabled, do not add these names, which makes it possible to hide the ui elements
            if( IsEnabled && !EventName.Hidden )
            {
                // EventName.Hidden holds whatever the last Hide call set, so a change to
                // EventEnable shows here only after Hide runs.
                string v = EventName.Value;

                if( v != null )
                    names.Add( v );
            }
        }
    }
}
