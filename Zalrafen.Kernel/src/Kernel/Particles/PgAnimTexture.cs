/*
 * Configures a native AnimTexture particle module. Two chosen particle attributes feed TexU and
 * TexV, and the result goes to a chosen destination attribute. Init registers the module and fixes
 * the U, V and destination attribute codes plus the operation. Update runs when changedFlag or
 * matrixchanged is set; it fetches the current texture handle and recopies the wrap mode, remap
 * range, UV transform, amount and the float parts of U and V. The icon is drawn from the selected
 * texture source rather than being a fixed class icon.
 */
namespace Zalrafen.Kernel.Particles
{
    using System;
    using Nodes.Material;

    [Zalrafen.Kernel.MetaData]
    public class PgAnimTexture : PgParticleModule, CModel.IDynamicIcon
    {
        /// <summary>
        /// Only these texture sources can be selected. With no selection, Update passes the Null
        /// texture handle.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 10 ),
        CModel.Sort( 10, 1 ),
        CModel.PropertyGroupOption( typeof( Nodes.Material.PgTextureLoader ),
                                    typeof( Nodes.Material.PgTextureProperty ),
                                    typeof( Nodes.Material.PgGradient1D ),
                                    typeof( Nodes.Material.PgSvgFileLoaderWS ),
                                    typeof( Nodes.Material.PgSvgTextLoaderWS ) )]
        internal CModel.VGroupProperty<PgTextureSource> Texture;

        /// <summary>
        /// Edited within 0 to 100 with a default of 100, and copied unchanged to Para.Amount on
        /// each Update pass.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 1, Default = 100.0f, Step = 1.0f, Min = 0.0f, Max = 100.0f, Percentage = true ) ]
        protected CModel.VSingle Amount;

        /// <summary>
        /// Its choice fills TexU and TexUF in Init, and only TexUF is refreshed later.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 20 ),
        CModel.PropertyGroupOption( typeof( PgParticleSourceAttrNull ),
                                    typeof( PgParticleSourceAttrOne ),
                                    typeof( PgParticleSourceAttrAge ),
                                    typeof( PgParticleSourceAttrPath0 ),
                                    typeof( PgParticleSourceAttrPath1 ),
                                    typeof( PgParticleSourceAttrColor ),
                                    typeof( PgParticleSourceAttrAlpha ),
                                    typeof( PgParticleSourceAttrColorAlpha ),
                                    typeof( PgParticleSourceAttrAmount ),
                                    typeof( PgParticleSourceAttrSizeXYZ ),
                                    typeof( PgParticleSourceAttrSpriteRotation ),
                                    typeof( PgParticleSourceAttrSpeed ),
                                    typeof( PgParticleSourceAttrAnimation ),
                                    typeof( PgParticleSourceAttrObjectId ),
                                    typeof( PgParticleSourceAttrAux0 ),
                                    typeof( PgParticleSourceAttrAux1 ),
                                    typeof( PgParticleSourceAttrAux2 ),
                                    typeof( PgParticleSourceAttrAux3 ),
                                    typeof( PgParticleSourceAttrRandom ),
                                    typeof( PgParticleSourceAttrTime ),
                                    typeof( PgParticleSourceAttrPosition ),
                                    typeof( PgParticleSourceAttrConstant ),
                                    typeof( PgParticleSourceAttrPointDist ),
                                    typeof( PgParticleSourceAttrAxisDist ),
                                    typeof( PgParticleSourceAttrPlaneDist )
                                    )]
        internal CModel.VGroupProperty<PgParticleSourceAttr> TextureU;

        /// <summary>
        /// Fills TexV and TexVF in the same way that TextureU fills TexU and TexUF.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 21 ),
        CModel.PropertyGroupOption( typeof( PgParticleSourceAttrNull ),
                                    typeof( PgParticleSourceAttrOne ),
                                    typeof( PgParticleSourceAttrAge ),
                                    typeof( PgParticleSourceAttrPath0 ),
                                    typeof( PgParticleSourceAttrPath1 ),
                                    typeof( PgParticleSourceAttrColor ),
                                    typeof( PgParticleSourceAttrAlpha ),
                                    typeof( PgParticleSourceAttrColorAlpha ),
                                    typeof( PgParticleSourceAttrAmount ),
                                    typeof( PgParticleSourceAttrSizeXYZ ),
                                    typeof( PgParticleSourceAttrSpriteRotation ),
                                    typeof( PgParticleSourceAttrSpeed ),
                                    typeof( PgParticleSourceAttrAnimation ),
                                    typeof( PgParticleSourceAttrObjectId ),
                                    typeof( PgParticleSourceAttrAux0 ),
                                    typeof( PgParticleSourceAttrAux1 ),
                                    typeof( PgParticleSourceAttrAux2 ),
                                    typeof( PgParticleSourceAttrAux3 ),
                                    typeof( PgParticleSourceAttrRandom ),
                                    typeof( PgParticleSourceAttrTime ),
                                    typeof( PgParticleSourceAttrPosition ),
                                    typeof( PgParticleSourceAttrConstant ),
                                    typeof( PgParticleSourceAttrPointDist ),
                                    typeof( PgParticleSourceAttrAxisDist ),
                                    typeof( PgParticleSourceAttrPlaneDist )
                                    )]
        internal CModel.VGroupProperty<PgParticleSourceAttr> TextureV;

        /// <summary>
        /// The destination is written once to Para.Dest, in Init.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 2 ),
        CModel.PropertyGroupOption( typeof( PgParticleDestAttrColor ),
                                    typeof( PgParticleDestAttrAlpha ),
                                    typeof( PgParticleDestAttrColorAlpha ),
                                    typeof( PgParticleDestAttrAmount ),
                                    typeof( PgParticleDestAttrSizeXYZ ),
                                    typeof( PgParticleDestAttrSpriteRotation ),
                                    typeof( PgParticleDestAttrAnimation ),
                                    typeof( PgParticleDestAttrPositionXYZ ),
                                    typeof( PgParticleDestAttrAux0 ),
                                    typeof( PgParticleDestAttrAux1 ),
                                    typeof( PgParticleDestAttrAux2 ),
                                    typeof( PgParticleDestAttrAux3 )
                                    )]
        internal CModel.VGroupProperty<PgParticleDestAttr> Target;

        /// <summary>
        /// Defaults to DestOperationEnum.Default and is cast to DestOp when Init writes it. Like
        /// the attribute codes, Update does not rewrite it.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.A, Sort = 23, PropertyType = typeof( DestOperationEnum ), Default = DestOperationEnum.Default ) ]
        protected CModel.VInt32 Operation;
        
        /// <summary>
        /// Held as the int of a WrapEnum value and written to Para.TexAddress on each Update pass.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 24, PropertyType = typeof( WrapEnum ), Default = WrapEnum.Wrap ) ]
        protected CModel.VInt32 Wrap;


        /// <summary>
        /// ScaleX and ScaleY are each multiplied by ScaleAll before they reach the module.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 110, Group = 1, Category = "Transform", Default = 1.0f, Step = 0.01f )]
        protected CModel.VSingle ScaleX;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 111, Group = 1, Category = "Transform", Default = 1.0f, Step = 0.01f )]
        protected CModel.VSingle ScaleY;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 111, Group = 1, Category = "Transform", Default = 1.0f, Step = 0.01f )]
        protected CModel.VSingle ScaleAll;


        /// <summary>
        /// Edited in degrees and sent as a fraction of a full turn.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 120, Category = "Transform", Default = 0.0f, Step = 1.0f )]
        protected CModel.VSingle Rotate;


        /// <summary>
        /// Passed as the Para.Translate pair without being scaled.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 130, Group = 2, Category = "Transform", Default = 0.0f, Step = 0.01f )]
        protected CModel.VSingle TranslateX;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 131, Group = 2, Category = "Transform", Default = 0.0f, Step = 0.01f )]
        protected CModel.VSingle TranslateY;


        /// <summary>
        /// The pivot defaults to the center, 0.5 and 0.5.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 140, Group = 3, Category = "Transform", Default = 0.5f, Step = 0.01f ) ]
        protected CModel.VSingle PivotX;

        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 141, Group = 3, Category = "Transform", Default = 0.5f, Step = 0.01f ) ]
        protected CModel.VSingle PivotY;


        /// <summary>
        /// The remap range defaults to 0..1 and is passed as Remap0 and Remap1.
        /// </summary>
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 210, Group = 4, Category = "Remap", Default = 0.0f, Step = 0.01f )]
        protected CModel.VSingle RemapMin;

        
        [CModel.OrdinaryProperty( BGroup = CModel.BGroup.B, Sort = 211, Group = 4, Category = "Remap", Default = 1.0f, Step = 0.01f ) ]
        protected CModel.VSingle RemapMax;


        public override string StaticName { get { return DN; } }
        /// <summary>
        /// U defaults to the Path1 attribute and V to Path0. The texture source ignores the passed
        /// preset and uses a named PgTextureLoader preset instead.
        /// </summary>
        public PgAnimTexture( Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset )
            : base( groupProperty, preset )
        {
            TextureU.SelectPreset<PgParticleSourceAttrPath1>( preset );
            TextureV.SelectPreset<PgParticleSourceAttrPath0>( preset );
            Target.SelectPreset<PgParticleDestAttrColorAlpha>( preset );
            Texture.SelectPreset<PgTextureLoader>( Nodes.Material.PgTextureLoader.PRESET_LensDirt ); 
        }



        /// <summary>
        /// Points Para at the parameter block returned through ptr. The texture handle and numeric
        /// settings are not written here; only Update copies them into the block.
        /// </summary>
        unsafe internal override ParticleModuleInstance Init( ParticleStream stream, Gfx.VRenderer renderer, Gfx.VDevice device )
        {
            Instance inst = new Instance();
            inst.Pg = this;
            IntPtr ptr;
            inst.Module = stream.AddModule( ModuleName.AnimTexture, out ptr );
            inst.Para = (ParaAnimTexture*)ptr;

            // A null selection leaves those fields as AddModule returned them.
            if( TextureU.Value != null )
                TextureU.Value.SetAttr( out (*inst.Para).TexU, out (*inst.Para).TexUF );
            if( TextureV.Value != null )
                TextureV.Value.SetAttr( out (*inst.Para).TexV, out (*inst.Para).TexVF );

            if( Target.Value != null )
                Target.Value.SetAttr( out (*inst.Para).Dest );

            (*inst.Para).Operation = (DestOp)Operation.Value;
            return inst;
        }


        /// <summary>
        /// Unlike PgAnimAnimation, a change of transform alone also triggers the full recopy.
        /// </summary>
        unsafe internal override void Update( ParticleModuleInstance geninst, ref Engine.Matrix44A ms2ws, bool matrixchanged )
        {
            var inst = geninst as Instance;
            if( inst.Module != null && (changedFlag || matrixchanged) )
            {
                // The handle is fetched again on each pass, so a changed texture source takes
                // effect. If there is no Texture property or no selected source, the Null handle
                // is used. The handle is kept on the instance, and its raw Handle goes into the
                // parameter block.
                inst.TexHnd = Texture?.Value?.GetTextureHandle() ?? Engine.TextureHandle.Null;

                (*inst.Para).TexHandle = inst.TexHnd.Handle;
                (*inst.Para).TexAddress = Wrap.Value;

                (*inst.Para).Remap0 = RemapMin.Value;
                (*inst.Para).Remap1 = RemapMax.Value;

                // Worked example: ScaleX 2, ScaleY 0.5 and ScaleAll 3 give a Scale of (6, 1.5),
                // and a Rotate of 45 becomes 0.125.
                float scale = ScaleAll.Value;
                (*inst.Para).Scale.Set( ScaleX.Value * scale, ScaleY.Value * scale );
                (*inst.Para).Rotate = Rotate.Value / 360.0f;
                (*inst.Para).Translate.Set( TranslateX.Value, TranslateY.Value );
                (*inst.Para).Pivot.Set( PivotX.Value, PivotY.Value );

                (*inst.Para).Amount = Amount.Value;

                // The attribute codes go into this shared, discarded local, so those written by
                // Init remain. Only TexUF and TexVF are refreshed.
                SourceAttr sa;
                if( TextureU.Value != null )
                    TextureU.Value.SetAttr( out sa, out (*inst.Para).TexUF );
                if( TextureV.Value != null )
                    TextureV.Value.SetAttr( out sa, out (*inst.Para).TexVF );
            }
        }


        /// <summary>
        /// Holds the parameter pointer and the texture handle obtained on the latest Update.
        /// </summary>
        private class Instance : ParticleModuleInstance
        {
            unsafe public ParaAnimTexture* Para;
            public Engine.TextureHandle TexHnd;
        }

        /// <summary>
        /// These numeric values are what Update writes to Para.TexAddress; Wrap is the default.
        /// </summary>
        public enum WrapEnum
        {
            Clamp = 0,
            Wrap = 1,
            WhiteBorder = 2,
            BlackBorder = 3,
            TransparentBorder = 4,
        }

        /// <summary>
        /// Builds the icon from the selected texture source, which may be null, and this module's
        /// runtime type.
        /// </summary>
        public System.Drawing.Image GetImage( CModel.IClassIconProvider classIconProvider, Gfx.VRenderer renderer )
        {
            return DrawModuleIcon( classIconProvider, renderer, Texture.Value, GetType() );
        }

    }
}
