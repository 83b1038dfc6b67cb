namespace Zalrafen.Kernel.MetaData {
    public partial class PropertyGroups {
        
        public static string PgMaterialDefinition_DN {
            get {
                return ResourceManager.GetString("PgMaterialDefinition_DN", resourceCulture);
            }
        }
        
        public static string PgMaterialDefinition_M_Add_M {
            get {
                return ResourceManager.GetString("PgMaterialDefinition_M_Add_M", resourceCulture);
            }
        }
        
        public static string PgMaterialDefinition_Tab_Blending {
            get {
                return ResourceManager.GetString("PgMaterialDefinition_Tab_Blending", resourceCulture);
            }
        }
        
        public static string PgMaterialDefinition_Tab_DrawMode {
            get {
                return ResourceManager.GetString("PgMaterialDefinition_Tab_DrawMode", resourceCulture);
            }
        }
        
        public static string PgMaterialDefinition_Tab_ShadowOptions {
            get {
                return ResourceManager.GetString("PgMaterialDefinition_Tab_ShadowOptions", resourceCulture);
            }
        }
        
        public static string PgMaterialDefinition_Tab_Standard {
            get {
                return ResourceManager.GetString("PgMaterialDefinition_Tab_Standard", resourceCulture);
            }
        }
        
        public static string PgMaterialDefinition_Tab_Testing {
            get {
                return ResourceManager.GetString("PgMaterialDefinition_Tab_Testing", resourceCulture);
            }
        }
        
        public static string PgMaterialDefinitionProperty_DN {
            get {
                return ResourceManager.GetString("PgMaterialDefinitionProperty_DN", resourceCulture);
            }
        }
        
        public static string PgMeshLoader_DN {
            get {
                return ResourceManager.GetString("PgMeshLoader_DN", resourceCulture);
            }
        }
        
        public static string PgMirrorEffect_DN {
            get {
                return ResourceManager.GetString("PgMirrorEffect_DN", resourceCulture);
            }
        }
        
        public static string PgMirrorEffect_PSD {
            get {
                return ResourceManager.GetString("PgMirrorEffect_PSD", resourceCulture);
            }
        }
        
        public static string PgMirrorEffect_PSD2 {
            get {
                return ResourceManager.GetString("PgMirrorEffect_PSD2", resourceCulture);
            }
        }
        
        public static string PgMirrorEffect_PSD3 {
            get {
                return ResourceManager.GetString("PgMirrorEffect_PSD3", resourceCulture);
            }
        }
        
        public static string PgMirrorEffect_PSL {
            get {
                return ResourceManager.GetString("PgMirrorEffect_PSL", resourceCulture);
            }
        }
        
        public static string PgMirrorEffect_PSL2 {
            get {
                return ResourceManager.GetString("PgMirrorEffect_PSL2", resourceCulture);
            }
        }
        
        public static string PgMirrorEffect_PSL3 {
            get {
                return ResourceManager.GetString("PgMirrorEffect_PSL3", resourceCulture);
            }
        }
        
        public static string PgMirrorSimple_DN {
            get {
                return ResourceManager.GetString("PgMirrorSimple_DN", resourceCulture);
            }
        }
        
        public static string PgMixerFromAnimSimple_DN {
            get {
                return ResourceManager.GetString("PgMixerFromAnimSimple_DN", resourceCulture);
            }
        }
        
        public static string PgMixerFromAnimSimple_TAG {
            get {
                return ResourceManager.GetString("PgMixerFromAnimSimple_TAG", resourceCulture);
            }
        }
        
        public static string PgMixerFromAnimTimeline_DN {
            get {
                return ResourceManager.GetString("PgMixerFromAnimTimeline_DN", resourceCulture);
            }
        }
        
        public static string PgMixerFromAnimTimeline_TAG {
            get {
                return ResourceManager.GetString("PgMixerFromAnimTimeline_TAG", resourceCulture);
            }
        }
        
        public static string PgMsaa_DN {
            get {
                return ResourceManager.GetString("PgMsaa_DN", resourceCulture);
            }
        }
        
        public static string PgNexusModDistance_DN {
            get {
                return ResourceManager.GetString("PgNexusModDistance_DN", resourceCulture);
            }
        }
        
        public static string PgNexusModDistance_TAG {
            get {
                return ResourceManager.GetString("PgNexusModDistance_TAG", resourceCulture);
            }
        }
        
        public static string PgNexusModPerlin4_DN {
            get {
                return ResourceManager.GetString("PgNexusModPerlin4_DN", resourceCulture);
            }
        }
        
        public static string PgNexusModPerlin4_TAG {
            get {
                return ResourceManager.GetString("PgNexusModPerlin4_TAG", resourceCulture);
            }
        }
        
        public static string PgNexusModRandom_DN {
            get {
                return ResourceManager.GetString("PgNexusModRandom_DN", resourceCulture);
            }
        }
        
        public static string PgNexusModRandom_TAG {
            get {
                return ResourceManager.GetString("PgNexusModRandom_TAG", resourceCulture);
            }
        }
        
        public static string PgNexusModSize_DN {
            get {
                return ResourceManager.GetString("PgNexusModSize_DN", resourceCulture);
            }
        }
        
        public static string PgNexusModSize_TAG {
            get {
                return ResourceManager.GetString("PgNexusModSize_TAG", resourceCulture);
            }
        }
        
        public static string PgNexusModWave_DN {
            get {
                return ResourceManager.GetString("PgNexusModWave_DN", resourceCulture);
            }
        }
        
        public static string PgNexusModWave_TAG {
            get {
                return ResourceManager.GetString("PgNexusModWave_TAG", resourceCulture);
            }
        }
        
        public static string PgNexusPrimEdge_DN {
            get {
                return ResourceManager.GetString("PgNexusPrimEdge_DN", resourceCulture);
            }
        }
        
        public static string PgNexusPrimEdge_TAG {
            get {
                return ResourceManager.GetString("PgNexusPrimEdge_TAG", resourceCulture);
            }
        }
        
        public static string PgNexusPrimTri_DN {
            get {
                return ResourceManager.GetString("PgNexusPrimTri_DN", resourceCulture);
            }
        }
        
        public static string PgNexusPrimTri_TAG {
            get {
                return ResourceManager.GetString("PgNexusPrimTri_TAG", resourceCulture);
            }
        }
        
        public static string PgNexusPrimVert_DN {
            get {
                return ResourceManager.GetString("PgNexusPrimVert_DN", resourceCulture);
            }
        }
        
        public static string PgNexusPrimVert_TAG {
            get {
                return ResourceManager.GetString("PgNexusPrimVert_TAG", resourceCulture);
            }
        }
        
        public static string PgNexusRandom_DN {
            get {
                return ResourceManager.GetString("PgNexusRandom_DN", resourceCulture);
            }
        }
        
        public static string PgNexusRandom_TAG {
            get {
                return ResourceManager.GetString("PgNexusRandom_TAG", resourceCulture);
            }
        }
        
        public static string PgNoaa_DN {
            get {
                return ResourceManager.GetString("PgNoaa_DN", resourceCulture);
            }
        }
        
        public static string PgNormalMap_DN {
            get {
                return ResourceManager.GetString("PgNormalMap_DN", resourceCulture);
            }
        }
        
        public static string PgNormalMap_PSD {
            get {
                return ResourceManager.GetString("PgNormalMap_PSD", resourceCulture);
            }
        }
        
        public static string PgNormalMap_PSD2 {
            get {
                return ResourceManager.GetString("PgNormalMap_PSD2", resourceCulture);
            }
        }
        
        public static string PgNormalMap_PSD3 {
            get {
                return ResourceManager.GetString("PgNormalMap_PSD3", resourceCulture);
            }
        }
        
        public static string PgNormalMap_PSD4 {
            get {
                return ResourceManager.GetString("PgNormalMap_PSD4", resourceCulture);
            }
        }
        
        public static string PgNormalMap_PSL {
            get {
                return ResourceManager.GetString("PgNormalMap_PSL", resourceCulture);
            }
        }
        
        public static string PgNormalMap_PSL2 {
            get {
                return ResourceManager.GetString("PgNormalMap_PSL2", resourceCulture);
            }
        }
        
        public static string PgNormalMap_PSL3 {
            get {
                return ResourceManager.GetString("PgNormalMap_PSL3", resourceCulture);
            }
        }
        
        public static string PgNormalMap_PSL4 {
            get {
                return ResourceManager.GetString("PgNormalMap_PSL4", resourceCulture);
            }
        }
        
        public static string PgNormalMap_TAG {
            get {
                return ResourceManager.GetString("PgNormalMap_TAG", resourceCulture);
            }
        }
        
        public static string PgNormalMapGenerator_DN {
            get {
                return ResourceManager.GetString("PgNormalMapGenerator_DN", resourceCulture);
            }
        }
        
        public static string PgOculusControllerSubsets_DHD {
            get {
                return ResourceManager.GetString("PgOculusControllerSubsets_DHD", resourceCulture);
            }
        }
        
        public static string PgOculusControllerSubsets_DHT {
            get {
                return ResourceManager.GetString("PgOculusControllerSubsets_DHT", resourceCulture);
            }
        }
        
        public static string PgOculusControllerSubsets_DN {
            get {
                return ResourceManager.GetString("PgOculusControllerSubsets_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrAlpha_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrAlpha_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrAmount_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrAmount_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrAnimation_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrAnimation_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrAux0_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrAux0_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrAux1_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrAux1_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrAux2_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrAux2_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrAux3_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrAux3_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrColor_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrColor_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrColorAlpha_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrColorAlpha_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrObjectId_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrObjectId_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrPosition_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrPosition_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrPositionXYZ_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrPositionXYZ_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrSize_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrSize_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrSizeXYZ_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrSizeXYZ_DN", resourceCulture);
            }
        }
        
        public static string PgParticleDestAttrSpriteRotation_DN {
            get {
                return ResourceManager.GetString("PgParticleDestAttrSpriteRotation_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSortNone_DN {
            get {
                return ResourceManager.GetString("PgParticleSortNone_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSortNone_TAG {
            get {
                return ResourceManager.GetString("PgParticleSortNone_TAG", resourceCulture);
            }
        }
        
        public static string PgParticleSortRadix_DN {
            get {
                return ResourceManager.GetString("PgParticleSortRadix_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSortRadix_TAG {
            get {
                return ResourceManager.GetString("PgParticleSortRadix_TAG", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAge_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAge_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAlpha_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAlpha_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAmount_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAmount_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAnimation_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAnimation_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAux_A {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAux_A", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAux_B {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAux_B", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAux_G {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAux_G", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAux_R {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAux_R", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAux0_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAux0_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAux1_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAux1_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAux2_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAux2_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAux3_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAux3_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrAxisDist_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrAxisDist_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrColor_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrColor_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrColorAlpha_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrColorAlpha_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrConstant_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrConstant_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrNull_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrNull_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrObjectId_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrObjectId_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrOne_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrOne_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrPath0_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrPath0_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrPath1_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrPath1_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrPlaneDist_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrPlaneDist_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrPointDist_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrPointDist_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrPosition_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrPosition_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrRandom_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrRandom_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrSize_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrSize_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrSizeXYZ_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrSizeXYZ_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrSpeed_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrSpeed_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrSpriteRotation_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrSpriteRotation_DN", resourceCulture);
            }
        }
        
        public static string PgParticleSourceAttrTime_DN {
            get {
                return ResourceManager.GetString("PgParticleSourceAttrTime_DN", resourceCulture);
            }
        }
        
        public static string PgParticleStreamContent_DN {
            get {
                return ResourceManager.GetString("PgParticleStreamContent_DN", resourceCulture);
            }
        }
        
        public static string PgParticleStreamContent_TAG {
            get {
                return ResourceManager.GetString("PgParticleStreamContent_TAG", resourceCulture);
            }
        }
        
        public static string PgParticleStreamInline_DN {
            get {
                return ResourceManager.GetString("PgParticleStreamInline_DN", resourceCulture);
            }
        }
        
        public static string PgPerlinVertexNoise_DN {
            get {
                return ResourceManager.GetString("PgPerlinVertexNoise_DN", resourceCulture);
            }
        }
        
        public static string PgPerlinVertexNoise_TAG {
            get {
                return ResourceManager.GetString("PgPerlinVertexNoise_TAG", resourceCulture);
            }
        }
        
        public static string PgPrimitive2D_DN {
            get {
                return ResourceManager.GetString("PgPrimitive2D_DN", resourceCulture);
            }
        }
        
        public static string PgPrimitive3D_DN {
            get {
                return ResourceManager.GetString("PgPrimitive3D_DN", resourceCulture);
            }
        }
        
        public static string PgPrimitiveBase_DN {
            get {
                return ResourceManager.GetString("PgPrimitiveBase_DN", resourceCulture);
            }
        }
        
        public static string PgRandomShapeBox_DN {
            get {
                return ResourceManager.GetString("PgRandomShapeBox_DN", resourceCulture);
            }
        }
        
        public static string PgRandomShapeBubble_DN {
            get {
                return ResourceManager.GetString("PgRandomShapeBubble_DN", resourceCulture);
            }
        }
        
        public static string PgRandomShapeDisk_DN {
            get {
                return ResourceManager.GetString("PgRandomShapeDisk_DN", resourceCulture);
            }
        }
        
        public static string PgRandomShapeRing_DN {
            get {
                return ResourceManager.GetString("PgRandomShapeRing_DN", resourceCulture);
            }
        }
        
        public static string PgRandomShapeSphere_DN {
            get {
                return ResourceManager.GetString("PgRandomShapeSphere_DN", resourceCulture);
            }
        }
        
        public static string PgRayMatrix_DHD {
            get {
                return ResourceManager.GetString("PgRayMatrix_DHD", resourceCulture);
            }
        }
        
        public static string PgRayMatrix_DHT {
            get {
                return ResourceManager.GetString("PgRayMatrix_DHT", resourceCulture);
            }
        }
        
        public static string PgRayMatrix_DN {
            get {
                return ResourceManager.GetString("PgRayMatrix_DN", resourceCulture);
            }
        }
        
        public static string PgRayMatrix_UM {
            get {
                return ResourceManager.GetString("PgRayMatrix_UM", resourceCulture);
            }
        }
        
        public static string PgRayMatrix_UM2 {
            get {
                return ResourceManager.GetString("PgRayMatrix_UM2", resourceCulture);
            }
        }
        
        public static string PgRectangle_DN {
            get {
                return ResourceManager.GetString("PgRectangle_DN", resourceCulture);
            }
        }
        
        public static string PgReferenceSubsets_DHD {
            get {
                return ResourceManager.GetString("PgReferenceSubsets_DHD", resourceCulture);
            }
        }
        
        public static string PgReferenceSubsets_DHT {
            get {
                return ResourceManager.GetString("PgReferenceSubsets_DHT", resourceCulture);
            }
        }
        
        public static string PgReferenceSubsets_DN {
            get {
                return ResourceManager.GetString("PgReferenceSubsets_DN", resourceCulture);
            }
        }
        
        public static string PgRefMatrixAnchor_DN {
            get {
                return ResourceManager.GetString("PgRefMatrixAnchor_DN", resourceCulture);
            }
        }
        
        public static string PgRefMatrixIdentity_DN {
            get {
                return ResourceManager.GetString("PgRefMatrixIdentity_DN", resourceCulture);
            }
        }
        
        public static string PgRefMatrixManual_DN {
            get {
                return ResourceManager.GetString("PgRefMatrixManual_DN", resourceCulture);
            }
        }
        
        public static string PgRefMatrixProperty_DN {
            get {
                return ResourceManager.GetString("PgRefMatrixProperty_DN", resourceCulture);
            }
        }
        
        public static string PgRefMatrixSimpleScale_DN {
            get {
                return ResourceManager.GetString("PgRefMatrixSimpleScale_DN", resourceCulture);
            }
        }
        
        public static string PgRefMatrixTransform_DN {
            get {
                return ResourceManager.GetString("PgRefMatrixTransform_DN", resourceCulture);
            }
        }
        
        public static string PgRenderAsMesh_DHD {
            get {
                return ResourceManager.GetString("PgRenderAsMesh_DHD", resourceCulture);
            }
        }
        
        public static string PgRenderAsMesh_DHT {
            get {
                return ResourceManager.GetString("PgRenderAsMesh_DHT", resourceCulture);
            }
        }
        
        public static string PgRenderAsMesh_DN {
            get {
                return ResourceManager.GetString("PgRenderAsMesh_DN", resourceCulture);
            }
        }
        
        public static string PgRenderAsMesh_TAG {
            get {
                return ResourceManager.GetString("PgRenderAsMesh_TAG", resourceCulture);
            }
        }
        
        public static string PgRenderExtruder_DHD {
            get {
                return ResourceManager.GetString("PgRenderExtruder_DHD", resourceCulture);
            }
        }
        
        public static string PgRenderExtruder_DHT {
            get {
                return ResourceManager.GetString("PgRenderExtruder_DHT", resourceCulture);
            }
        }
        
        public static string PgRenderExtruder_DN {
            get {
                return ResourceManager.GetString("PgRenderExtruder_DN", resourceCulture);
            }
        }
        
        public static string PgRenderExtruder_TAG {
            get {
                return ResourceManager.GetString("PgRenderExtruder_TAG", resourceCulture);
            }
        }
        
        public static string PgRenderLines_DHD {
            get {
                return ResourceManager.GetString("PgRenderLines_DHD", resourceCulture);
            }
        }
        
        public static string PgRenderLines_DHT {
            get {
                return ResourceManager.GetString("PgRenderLines_DHT", resourceCulture);
            }
        }
        
        public static string PgRenderLines_DN {
            get {
                return ResourceManager.GetString("PgRenderLines_DN", resourceCulture);
            }
        }
        
        public static string PgRenderLines_TAG {
            get {
                return ResourceManager.GetString("PgRenderLines_TAG", resourceCulture);
            }
        }
        
        public static string PgRenderMeshes_DHD {
            get {
                return ResourceManager.GetString("PgRenderMeshes_DHD", resourceCulture);
            }
        }
        
        public static string PgRenderMeshes_DHT {
            get {
                return ResourceManager.GetString("PgRenderMeshes_DHT", resourceCulture);
            }
        }
        
        public static string PgRenderMeshes_DN {
            get {
                return ResourceManager.GetString("PgRenderMeshes_DN", resourceCulture);
            }
        }
        
        public static string PgRenderMeshes_TAG {
            get {
                return ResourceManager.GetString("PgRenderMeshes_TAG", resourceCulture);
            }
        }
        
        public static string PgRenderNexus_DHD {
            get {
                return ResourceManager.GetString("PgRenderNexus_DHD", resourceCulture);
            }
        }
        
        public static string PgRenderNexus_DHT {
            get {
                return ResourceManager.GetString("PgRenderNexus_DHT", resourceCulture);
            }
        }
        
        public static string PgRenderNexus_DN {
            get {
                return ResourceManager.GetString("PgRenderNexus_DN", resourceCulture);
            }
        }
        
        public static string PgRenderNexus_TAG {
            get {
                return ResourceManager.GetString("PgRenderNexus_TAG", resourceCulture);
            }
        }
        
        public static string PgRenderOnce_DN {
            get {
                return ResourceManager.GetString("PgRenderOnce_DN", resourceCulture);
            }
        }
        
        public static string PgRenderOnce_DN_AutoRefresh {
            get {
                return ResourceManager.GetString("PgRenderOnce_DN_AutoRefresh", resourceCulture);
            }
        }
        
        public static string PgRenderOnce_DN_OnDemand {
            get {
                return ResourceManager.GetString("PgRenderOnce_DN_OnDemand", resourceCulture);
            }
        }
        
        public static string PgRenderOnceShd_DN {
            get {
                return ResourceManager.GetString("PgRenderOnceShd_DN", resourceCulture);
            }
        }
        
        public static string PgRenderOnceShd_DN_AutoRefresh {
            get {
                return ResourceManager.GetString("PgRenderOnceShd_DN_AutoRefresh", resourceCulture);
            }
        }
        
        public static string PgRenderOnceShd_DN_OnDemand {
            get {
                return ResourceManager.GetString("PgRenderOnceShd_DN_OnDemand", resourceCulture);
            }
        }
        
        public static string PgRenderSprites_DHD {
            get {
                return ResourceManager.GetString("PgRenderSprites_DHD", resourceCulture);
            }
        }
        
        public static string PgRenderSprites_DHT {
            get {
                return ResourceManager.GetString("PgRenderSprites_DHT", resourceCulture);
            }
        }
        
        public static string PgRenderSprites_DN {
            get {
                return ResourceManager.GetString("PgRenderSprites_DN", resourceCulture);
            }
        }
        
        public static string PgRenderSprites_TAG {
            get {
                return ResourceManager.GetString("PgRenderSprites_TAG", resourceCulture);
            }
        }
        
        public static string PgRenderTargetLayerSize_DN {
            get {
                return ResourceManager.GetString("PgRenderTargetLayerSize_DN", resourceCulture);
            }
        }
        
        public static string PgRenderTargetLayerSize_DN_LayerSize {
            get {
                return ResourceManager.GetString("PgRenderTargetLayerSize_DN_LayerSize", resourceCulture);
            }
        }
        
        public static string PgRenderTargetLayerSize_PSL {
            get {
                return ResourceManager.GetString("PgRenderTargetLayerSize_PSL", resourceCulture);
            }
        }
        
        public static string PgRenderTargetLayerSize_PSL2 {
            get {
                return ResourceManager.GetString("PgRenderTargetLayerSize_PSL2", resourceCulture);
            }
        }
        
        public static string PgRenderTargetLayerSize_PSL3 {
            get {
                return ResourceManager.GetString("PgRenderTargetLayerSize_PSL3", resourceCulture);
            }
        }
        
        public static string PgRenderTargetManualSize_DN {
            get {
                return ResourceManager.GetString("PgRenderTargetManualSize_DN", resourceCulture);
            }
        }
        
        public static string PgRenderTargetManualSize_PSL {
            get {
                return ResourceManager.GetString("PgRenderTargetManualSize_PSL", resourceCulture);
            }
        }
        
        public static string PgRenderTargetManualSize_PSL2 {
            get {
                return ResourceManager.GetString("PgRenderTargetManualSize_PSL2", resourceCulture);
            }
        }
        
        public static string PgRenderTargetManualSize_PSL3 {
            get {
                return ResourceManager.GetString("PgRenderTargetManualSize_PSL3", resourceCulture);
            }
        }
        
        public static string PgRenderTargetManualSize_PSL4 {
            get {
                return ResourceManager.GetString("PgRenderTargetManualSize_PSL4", resourceCulture);
            }
        }
        
        public static string PgRenderTargetManualSize_PSL5 {
            get {
                return ResourceManager.GetString("PgRenderTargetManualSize_PSL5", resourceCulture);
            }
        }
        
        public static string PgRepeater_DHD {
            get {
                return ResourceManager.GetString("PgRepeater_DHD", resourceCulture);
            }
        }
        
        public static string PgRepeater_DHT {
            get {
                return ResourceManager.GetString("PgRepeater_DHT", resourceCulture);
            }
        }
        
        public static string PgRepeater_DN {
            get {
                return ResourceManager.GetString("PgRepeater_DN", resourceCulture);
            }
        }
        
        public static string PgRepeater_TAG {
            get {
                return ResourceManager.GetString("PgRepeater_TAG", resourceCulture);
            }
        }
        
        public static string PgRim_DN {
            get {
                return ResourceManager.GetString("PgRim_DN", resourceCulture);
            }
        }
        
        public static string PgRim_PSD {
            get {
                return ResourceManager.GetString("PgRim_PSD", resourceCulture);
            }
        }
        
        public static string PgRim_PSD2 {
            get {
                return ResourceManager.GetString("PgRim_PSD2", resourceCulture);
            }
        }
        
        public static string PgRim_PSD3 {
            get {
                return ResourceManager.GetString("PgRim_PSD3", resourceCulture);
            }
        }
        
        public static string PgRim_PSD4 {
            get {
                return ResourceManager.GetString("PgRim_PSD4", resourceCulture);
            }
        }
        
        public static string PgRim_PSD5 {
            get {
                return ResourceManager.GetString("PgRim_PSD5", resourceCulture);
            }
        }
        
        public static string PgRim_PSD6 {
            get {
                return ResourceManager.GetString("PgRim_PSD6", resourceCulture);
            }
        }
        
        public static string PgRim_PSD7 {
            get {
                return ResourceManager.GetString("PgRim_PSD7", resourceCulture);
            }
        }
        
        public static string PgRim_PSL {
            get {
                return ResourceManager.GetString("PgRim_PSL", resourceCulture);
            }
        }
        
        public static string PgRim_PSL2 {
            get {
                return ResourceManager.GetString("PgRim_PSL2", resourceCulture);
            }
        }
        
        public static string PgRim_PSL3 {
            get {
                return ResourceManager.GetString("PgRim_PSL3", resourceCulture);
            }
        }
        
        public static string PgRim_PSL4 {
            get {
                return ResourceManager.GetString("PgRim_PSL4", resourceCulture);
            }
        }
        
        public static string PgRim_PSL5 {
            get {
                return ResourceManager.GetString("PgRim_PSL5", resourceCulture);
            }
        }
        
        public static string PgRim_PSL6 {
            get {
                return ResourceManager.GetString("PgRim_PSL6", resourceCulture);
            }
        }
        
        public static string PgRim_PSL7 {
            get {
                return ResourceManager.GetString("PgRim_PSL7", resourceCulture);
            }
        }
        
        public static string PgRim_TAG {
            get {
                return ResourceManager.GetString("PgRim_TAG", resourceCulture);
            }
        }
        
        public static string PgRoundedRectangle_DN {
            get {
                return ResourceManager.GetString("PgRoundedRectangle_DN", resourceCulture);
            }
        }
        
        public static string PgSamsungOdysseyControllerSubsets_DHD {
            get {
                return ResourceManager.GetString("PgSamsungOdysseyControllerSubsets_DHD", resourceCulture);
            }
        }
        
        public static string PgSamsungOdysseyControllerSubsets_DHT {
            get {
                return ResourceManager.GetString("PgSamsungOdysseyControllerSubsets_DHT", resourceCulture);
            }
        }
        
        public static string PgSamsungOdysseyControllerSubsets_DN {
            get {
                return ResourceManager.GetString("PgSamsungOdysseyControllerSubsets_DN", resourceCulture);
            }
        }
        
        public static string PgShadowMap_DN {
            get {
                return ResourceManager.GetString("PgShadowMap_DN", resourceCulture);
            }
        }
    }
}
