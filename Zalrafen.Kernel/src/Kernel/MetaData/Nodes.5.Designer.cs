namespace Zalrafen.Kernel.MetaData {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Nodes {
        
        public static string MultiSwitcher_TB_DefaultName {
            get {
                return ResourceManager.GetString("MultiSwitcher_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string MultiSwitcher_UM {
            get {
                return ResourceManager.GetString("MultiSwitcher_UM", resourceCulture);
            }
        }
        
        public static string NDISourceList_DHD {
            get {
                return ResourceManager.GetString("NDISourceList_DHD", resourceCulture);
            }
        }
        
        public static string NDISourceList_TB {
            get {
                return ResourceManager.GetString("NDISourceList_TB", resourceCulture);
            }
        }
        
        public static string NDISourceList_TB_DefaultName {
            get {
                return ResourceManager.GetString("NDISourceList_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string NDITexture_DHD {
            get {
                return ResourceManager.GetString("NDITexture_DHD", resourceCulture);
            }
        }
        
        public static string NDITexture_TB {
            get {
                return ResourceManager.GetString("NDITexture_TB", resourceCulture);
            }
        }
        
        public static string NDITexture_TB_DefaultName {
            get {
                return ResourceManager.GetString("NDITexture_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string NewsFeed_DHD {
            get {
                return ResourceManager.GetString("NewsFeed_DHD", resourceCulture);
            }
        }
        
        public static string NewsFeed_SC {
            get {
                return ResourceManager.GetString("NewsFeed_SC", resourceCulture);
            }
        }
        
        public static string NewsFeed_TB {
            get {
                return ResourceManager.GetString("NewsFeed_TB", resourceCulture);
            }
        }
        
        public static string NewsFeed_TB_DefaultName {
            get {
                return ResourceManager.GetString("NewsFeed_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string NewsFeed_UM {
            get {
                return ResourceManager.GetString("NewsFeed_UM", resourceCulture);
            }
        }
        
        public static string OpenCC_DHD {
            get {
                return ResourceManager.GetString("OpenCC_DHD", resourceCulture);
            }
        }
        
        public static string OpenCC_TB {
            get {
                return ResourceManager.GetString("OpenCC_TB", resourceCulture);
            }
        }
        
        public static string OpenCC_UM {
            get {
                return ResourceManager.GetString("OpenCC_UM", resourceCulture);
            }
        }
        
        public static string OSCBaseIO_DHD {
            get {
                return ResourceManager.GetString("OSCBaseIO_DHD", resourceCulture);
            }
        }
        
        public static string OSCBaseIO_SC {
            get {
                return ResourceManager.GetString("OSCBaseIO_SC", resourceCulture);
            }
        }
        
        public static string OSCBaseIO_TB {
            get {
                return ResourceManager.GetString("OSCBaseIO_TB", resourceCulture);
            }
        }
        
        public static string OSCBaseIO_UM {
            get {
                return ResourceManager.GetString("OSCBaseIO_UM", resourceCulture);
            }
        }
        
        public static string OSCFloat_LG {
            get {
                return ResourceManager.GetString("OSCFloat_LG", resourceCulture);
            }
        }
        
        public static string OSCFloat_TB {
            get {
                return ResourceManager.GetString("OSCFloat_TB", resourceCulture);
            }
        }
        
        public static string OSCFloat_TB_DefaultName {
            get {
                return ResourceManager.GetString("OSCFloat_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string Oscillator_DHD {
            get {
                return ResourceManager.GetString("Oscillator_DHD", resourceCulture);
            }
        }
        
        public static string Oscillator_SC {
            get {
                return ResourceManager.GetString("Oscillator_SC", resourceCulture);
            }
        }
        
        public static string Oscillator_TB {
            get {
                return ResourceManager.GetString("Oscillator_TB", resourceCulture);
            }
        }
        
        public static string Oscillator_TB_DefaultName {
            get {
                return ResourceManager.GetString("Oscillator_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string Oscillator_UM {
            get {
                return ResourceManager.GetString("Oscillator_UM", resourceCulture);
            }
        }
        
        public static string OSCImage_DHD {
            get {
                return ResourceManager.GetString("OSCImage_DHD", resourceCulture);
            }
        }
        
        public static string OSCImage_LG {
            get {
                return ResourceManager.GetString("OSCImage_LG", resourceCulture);
            }
        }
        
        public static string OSCImage_TB {
            get {
                return ResourceManager.GetString("OSCImage_TB", resourceCulture);
            }
        }
        
        public static string OSCImage_TB_DefaultName {
            get {
                return ResourceManager.GetString("OSCImage_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string OSCImage_UM {
            get {
                return ResourceManager.GetString("OSCImage_UM", resourceCulture);
            }
        }
        
        public static string OSCIn_CM_AddLabel {
            get {
                return ResourceManager.GetString("OSCIn_CM_AddLabel", resourceCulture);
            }
        }
        
        public static string OSCIn_DHD {
            get {
                return ResourceManager.GetString("OSCIn_DHD", resourceCulture);
            }
        }
        
        public static string OSCIn_SC {
            get {
                return ResourceManager.GetString("OSCIn_SC", resourceCulture);
            }
        }
        
        public static string OSCIn_TB {
            get {
                return ResourceManager.GetString("OSCIn_TB", resourceCulture);
            }
        }
        
        public static string OSCIn_UM {
            get {
                return ResourceManager.GetString("OSCIn_UM", resourceCulture);
            }
        }
        
        public static string OSCInt_LG {
            get {
                return ResourceManager.GetString("OSCInt_LG", resourceCulture);
            }
        }
        
        public static string OSCInt_TB {
            get {
                return ResourceManager.GetString("OSCInt_TB", resourceCulture);
            }
        }
        
        public static string OSCInt_TB_DefaultName {
            get {
                return ResourceManager.GetString("OSCInt_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string OSCOut_CM_AddItem {
            get {
                return ResourceManager.GetString("OSCOut_CM_AddItem", resourceCulture);
            }
        }
        
        public static string OSCOut_DHD {
            get {
                return ResourceManager.GetString("OSCOut_DHD", resourceCulture);
            }
        }
        
        public static string OSCOut_SC {
            get {
                return ResourceManager.GetString("OSCOut_SC", resourceCulture);
            }
        }
        
        public static string OSCOut_TB {
            get {
                return ResourceManager.GetString("OSCOut_TB", resourceCulture);
            }
        }
        
        public static string OSCOut_UM {
            get {
                return ResourceManager.GetString("OSCOut_UM", resourceCulture);
            }
        }
        
        public static string OSCString_LG {
            get {
                return ResourceManager.GetString("OSCString_LG", resourceCulture);
            }
        }
        
        public static string OSCString_TB {
            get {
                return ResourceManager.GetString("OSCString_TB", resourceCulture);
            }
        }
        
        public static string OSCString_TB_DefaultName {
            get {
                return ResourceManager.GetString("OSCString_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string OSCTime_DHD {
            get {
                return ResourceManager.GetString("OSCTime_DHD", resourceCulture);
            }
        }
        
        public static string OSCTime_TB {
            get {
                return ResourceManager.GetString("OSCTime_TB", resourceCulture);
            }
        }
        
        public static string OSCTime_TB_DefaultName {
            get {
                return ResourceManager.GetString("OSCTime_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string OSCTime_UM {
            get {
                return ResourceManager.GetString("OSCTime_UM", resourceCulture);
            }
        }
        
        public static string OverlayRect_DHD {
            get {
                return ResourceManager.GetString("OverlayRect_DHD", resourceCulture);
            }
        }
        
        public static string OverlayRect_LG {
            get {
                return ResourceManager.GetString("OverlayRect_LG", resourceCulture);
            }
        }
        
        public static string OverlayRect_TB {
            get {
                return ResourceManager.GetString("OverlayRect_TB", resourceCulture);
            }
        }
        
        public static string OverlayRect_TB_DefaultName {
            get {
                return ResourceManager.GetString("OverlayRect_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string OverlayRect_UM {
            get {
                return ResourceManager.GetString("OverlayRect_UM", resourceCulture);
            }
        }
        
        public static string ParticleStreamContent_DHD {
            get {
                return ResourceManager.GetString("ParticleStreamContent_DHD", resourceCulture);
            }
        }
        
        public static string ParticleStreamContent_SC {
            get {
                return ResourceManager.GetString("ParticleStreamContent_SC", resourceCulture);
            }
        }
        
        public static string ParticleStreamContent_SC2 {
            get {
                return ResourceManager.GetString("ParticleStreamContent_SC2", resourceCulture);
            }
        }
        
        public static string ParticleStreamContent_TB {
            get {
                return ResourceManager.GetString("ParticleStreamContent_TB", resourceCulture);
            }
        }
        
        public static string ParticleStreamContent_UM {
            get {
                return ResourceManager.GetString("ParticleStreamContent_UM", resourceCulture);
            }
        }
        
        public static string ParticleStreamContent_UM2 {
            get {
                return ResourceManager.GetString("ParticleStreamContent_UM2", resourceCulture);
            }
        }
        
        public static string ParticleSystem_DHD {
            get {
                return ResourceManager.GetString("ParticleSystem_DHD", resourceCulture);
            }
        }
        
        public static string ParticleSystem_LG {
            get {
                return ResourceManager.GetString("ParticleSystem_LG", resourceCulture);
            }
        }
        
        public static string ParticleSystem_SC {
            get {
                return ResourceManager.GetString("ParticleSystem_SC", resourceCulture);
            }
        }
        
        public static string ParticleSystem_SC2 {
            get {
                return ResourceManager.GetString("ParticleSystem_SC2", resourceCulture);
            }
        }
        
        public static string ParticleSystem_TB {
            get {
                return ResourceManager.GetString("ParticleSystem_TB", resourceCulture);
            }
        }
        
        public static string ParticleSystem_TB_DefaultName {
            get {
                return ResourceManager.GetString("ParticleSystem_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ParticleSystem_UM {
            get {
                return ResourceManager.GetString("ParticleSystem_UM", resourceCulture);
            }
        }
        
        public static string ParticleSystem_UM2 {
            get {
                return ResourceManager.GetString("ParticleSystem_UM2", resourceCulture);
            }
        }
        
        public static string PixelFog_DHD {
            get {
                return ResourceManager.GetString("PixelFog_DHD", resourceCulture);
            }
        }
        
        public static string PixelFog_LG {
            get {
                return ResourceManager.GetString("PixelFog_LG", resourceCulture);
            }
        }
        
        public static string PixelFog_TB {
            get {
                return ResourceManager.GetString("PixelFog_TB", resourceCulture);
            }
        }
        
        public static string PixelFog_TB_DefaultName {
            get {
                return ResourceManager.GetString("PixelFog_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string PixelFog_UM {
            get {
                return ResourceManager.GetString("PixelFog_UM", resourceCulture);
            }
        }
        
        public static string PixelSpace_DHD {
            get {
                return ResourceManager.GetString("PixelSpace_DHD", resourceCulture);
            }
        }
        
        public static string PixelSpace_LG {
            get {
                return ResourceManager.GetString("PixelSpace_LG", resourceCulture);
            }
        }
        
        public static string PixelSpace_SC {
            get {
                return ResourceManager.GetString("PixelSpace_SC", resourceCulture);
            }
        }
        
        public static string PixelSpace_TB {
            get {
                return ResourceManager.GetString("PixelSpace_TB", resourceCulture);
            }
        }
        
        public static string PixelSpace_TB_DefaultName {
            get {
                return ResourceManager.GetString("PixelSpace_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string PixelSpace_UM {
            get {
                return ResourceManager.GetString("PixelSpace_UM", resourceCulture);
            }
        }
        
        public static string PointLight_DHD {
            get {
                return ResourceManager.GetString("PointLight_DHD", resourceCulture);
            }
        }
        
        public static string PointLight_SC {
            get {
                return ResourceManager.GetString("PointLight_SC", resourceCulture);
            }
        }
        
        public static string PointLight_SC2 {
            get {
                return ResourceManager.GetString("PointLight_SC2", resourceCulture);
            }
        }
        
        public static string PointLight_TB {
            get {
                return ResourceManager.GetString("PointLight_TB", resourceCulture);
            }
        }
        
        public static string PointLight_TB_DefaultName {
            get {
                return ResourceManager.GetString("PointLight_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string PointLight_UM {
            get {
                return ResourceManager.GetString("PointLight_UM", resourceCulture);
            }
        }
        
        public static string PointLight_UM2 {
            get {
                return ResourceManager.GetString("PointLight_UM2", resourceCulture);
            }
        }
        
        public static string PointOptions_DHD {
            get {
                return ResourceManager.GetString("PointOptions_DHD", resourceCulture);
            }
        }
        
        public static string PointOptions_LG {
            get {
                return ResourceManager.GetString("PointOptions_LG", resourceCulture);
            }
        }
        
        public static string PointOptions_SC {
            get {
                return ResourceManager.GetString("PointOptions_SC", resourceCulture);
            }
        }
        
        public static string PointOptions_TB {
            get {
                return ResourceManager.GetString("PointOptions_TB", resourceCulture);
            }
        }
        
        public static string PointOptions_UM {
            get {
                return ResourceManager.GetString("PointOptions_UM", resourceCulture);
            }
        }
        
        public static string ProjectionBase_LG {
            get {
                return ResourceManager.GetString("ProjectionBase_LG", resourceCulture);
            }
        }
        
        public static string ProjectionFovy_DHD {
            get {
                return ResourceManager.GetString("ProjectionFovy_DHD", resourceCulture);
            }
        }
        
        public static string ProjectionFovy_LG {
            get {
                return ResourceManager.GetString("ProjectionFovy_LG", resourceCulture);
            }
        }
        
        public static string ProjectionFovy_TB {
            get {
                return ResourceManager.GetString("ProjectionFovy_TB", resourceCulture);
            }
        }
        
        public static string ProjectionFovy_TB_DefaultName {
            get {
                return ResourceManager.GetString("ProjectionFovy_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ProjectionFovy_UM {
            get {
                return ResourceManager.GetString("ProjectionFovy_UM", resourceCulture);
            }
        }
        
        public static string ProjectionOrthogonal_DHD {
            get {
                return ResourceManager.GetString("ProjectionOrthogonal_DHD", resourceCulture);
            }
        }
        
        public static string ProjectionOrthogonal_LG {
            get {
                return ResourceManager.GetString("ProjectionOrthogonal_LG", resourceCulture);
            }
        }
        
        public static string ProjectionOrthogonal_TB {
            get {
                return ResourceManager.GetString("ProjectionOrthogonal_TB", resourceCulture);
            }
        }
        
        public static string ProjectionOrthogonal_TB_DefaultName {
            get {
                return ResourceManager.GetString("ProjectionOrthogonal_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ProjectionOrthogonal_UM {
            get {
                return ResourceManager.GetString("ProjectionOrthogonal_UM", resourceCulture);
            }
        }
        
        public static string ProjectionPerspective_DHD {
            get {
                return ResourceManager.GetString("ProjectionPerspective_DHD", resourceCulture);
            }
        }
        
        public static string ProjectionPerspective_LG {
            get {
                return ResourceManager.GetString("ProjectionPerspective_LG", resourceCulture);
            }
        }
        
        public static string ProjectionPerspective_TB {
            get {
                return ResourceManager.GetString("ProjectionPerspective_TB", resourceCulture);
            }
        }
        
        public static string ProjectionPerspective_TB_DefaultName {
            get {
                return ResourceManager.GetString("ProjectionPerspective_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ProjectionPerspective_UM {
            get {
                return ResourceManager.GetString("ProjectionPerspective_UM", resourceCulture);
            }
        }
        
        public static string QuicktimeAnimation_DHD {
            get {
                return ResourceManager.GetString("QuicktimeAnimation_DHD", resourceCulture);
            }
        }
        
        public static string QuicktimeAnimation_LG {
            get {
                return ResourceManager.GetString("QuicktimeAnimation_LG", resourceCulture);
            }
        }
        
        public static string QuicktimeAnimation_TB {
            get {
                return ResourceManager.GetString("QuicktimeAnimation_TB", resourceCulture);
            }
        }
        
        public static string QuicktimeAnimation_TB_DefaultName {
            get {
                return ResourceManager.GetString("QuicktimeAnimation_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string QuicktimeBase_DHD {
            get {
                return ResourceManager.GetString("QuicktimeBase_DHD", resourceCulture);
            }
        }
        
        public static string QuicktimeBase_LG {
            get {
                return ResourceManager.GetString("QuicktimeBase_LG", resourceCulture);
            }
        }
        
        public static string QuicktimeBase_TB {
            get {
                return ResourceManager.GetString("QuicktimeBase_TB", resourceCulture);
            }
        }
        
        public static string QuicktimeMovie_DHD {
            get {
                return ResourceManager.GetString("QuicktimeMovie_DHD", resourceCulture);
            }
        }
        
        public static string QuicktimeMovie_LG {
            get {
                return ResourceManager.GetString("QuicktimeMovie_LG", resourceCulture);
            }
        }
        
        public static string QuicktimeMovie_TB {
            get {
                return ResourceManager.GetString("QuicktimeMovie_TB", resourceCulture);
            }
        }
        
        public static string QuicktimeMovie_TB_DefaultName {
            get {
                return ResourceManager.GetString("QuicktimeMovie_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string RankFilter_DHD {
            get {
                return ResourceManager.GetString("RankFilter_DHD", resourceCulture);
            }
        }
        
        public static string RankFilter_TB {
            get {
                return ResourceManager.GetString("RankFilter_TB", resourceCulture);
            }
        }
        
        public static string RankFilter_UM {
            get {
                return ResourceManager.GetString("RankFilter_UM", resourceCulture);
            }
        }
        
        public static string RelativeViewPort_DHD {
            get {
                return ResourceManager.GetString("RelativeViewPort_DHD", resourceCulture);
            }
        }
        
        public static string RelativeViewPort_LG {
            get {
                return ResourceManager.GetString("RelativeViewPort_LG", resourceCulture);
            }
        }
        
        public static string RelativeViewPort_SC {
            get {
                return ResourceManager.GetString("RelativeViewPort_SC", resourceCulture);
            }
        }
        
        public static string RelativeViewPort_SC2 {
            get {
                return ResourceManager.GetString("RelativeViewPort_SC2", resourceCulture);
            }
        }
        
        public static string RelativeViewPort_TB {
            get {
                return ResourceManager.GetString("RelativeViewPort_TB", resourceCulture);
            }
        }
        
        public static string RenderAdvanced2DText_DHD {
            get {
                return ResourceManager.GetString("RenderAdvanced2DText_DHD", resourceCulture);
            }
        }
        
        public static string RenderAdvanced2DText_SC {
            get {
                return ResourceManager.GetString("RenderAdvanced2DText_SC", resourceCulture);
            }
        }
        
        public static string RenderAdvanced2DText_TB {
            get {
                return ResourceManager.GetString("RenderAdvanced2DText_TB", resourceCulture);
            }
        }
        
        public static string RenderAdvanced2DText_TB_DefaultName {
            get {
                return ResourceManager.GetString("RenderAdvanced2DText_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string RenderAdvanced2DText_UM {
            get {
                return ResourceManager.GetString("RenderAdvanced2DText_UM", resourceCulture);
            }
        }
        
        public static string RenderAdvanced2DText_UM2 {
            get {
                return ResourceManager.GetString("RenderAdvanced2DText_UM2", resourceCulture);
            }
        }
        
        public static string RenderCubemap_DHD {
            get {
                return ResourceManager.GetString("RenderCubemap_DHD", resourceCulture);
            }
        }
        
        public static string RenderCubemap_LG {
            get {
                return ResourceManager.GetString("RenderCubemap_LG", resourceCulture);
            }
        }
        
        public static string RenderCubemap_SC {
            get {
                return ResourceManager.GetString("RenderCubemap_SC", resourceCulture);
            }
        }
        
        public static string RenderCubemap_TB {
            get {
                return ResourceManager.GetString("RenderCubemap_TB", resourceCulture);
            }
        }
        
        public static string RenderCubemap_UM {
            get {
                return ResourceManager.GetString("RenderCubemap_UM", resourceCulture);
            }
        }
        
        public static string RenderMeshText_DHD {
            get {
                return ResourceManager.GetString("RenderMeshText_DHD", resourceCulture);
            }
        }
        
        public static string RenderMeshText_SC {
            get {
                return ResourceManager.GetString("RenderMeshText_SC", resourceCulture);
            }
        }
        
        public static string RenderMeshText_TB {
            get {
                return ResourceManager.GetString("RenderMeshText_TB", resourceCulture);
            }
        }
        
        public static string RenderMeshText_TB_DefaultName {
            get {
                return ResourceManager.GetString("RenderMeshText_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string RenderMeshText_UM {
            get {
                return ResourceManager.GetString("RenderMeshText_UM", resourceCulture);
            }
        }
        
        public static string RenderMeshText_UM2 {
            get {
                return ResourceManager.GetString("RenderMeshText_UM2", resourceCulture);
            }
        }
        
        public static string RenderOptions_DHD {
            get {
                return ResourceManager.GetString("RenderOptions_DHD", resourceCulture);
            }
        }
        
        public static string RenderOptions_LG {
            get {
                return ResourceManager.GetString("RenderOptions_LG", resourceCulture);
            }
        }
        
        public static string RenderOptions_SC {
            get {
                return ResourceManager.GetString("RenderOptions_SC", resourceCulture);
            }
        }
        
        public static string RenderOptions_TB {
            get {
                return ResourceManager.GetString("RenderOptions_TB", resourceCulture);
            }
        }
        
        public static string RenderOptions_UM {
            get {
                return ResourceManager.GetString("RenderOptions_UM", resourceCulture);
            }
        }
        
        public static string RenderOptionsBase_DHD {
            get {
                return ResourceManager.GetString("RenderOptionsBase_DHD", resourceCulture);
            }
        }
        
        public static string RenderOptionsBase_SC {
            get {
                return ResourceManager.GetString("RenderOptionsBase_SC", resourceCulture);
            }
        }
        
        public static string RenderOptionsBase_TB {
            get {
                return ResourceManager.GetString("RenderOptionsBase_TB", resourceCulture);
            }
        }
        
        public static string RenderOptionsBase_UM {
            get {
                return ResourceManager.GetString("RenderOptionsBase_UM", resourceCulture);
            }
        }
        
        public static string RenderPassBase_DHD {
            get {
                return ResourceManager.GetString("RenderPassBase_DHD", resourceCulture);
            }
        }
        
        public static string RenderPassBase_SC {
            get {
                return ResourceManager.GetString("RenderPassBase_SC", resourceCulture);
            }
        }
        
        public static string RenderPassBase_TB {
            get {
                return ResourceManager.GetString("RenderPassBase_TB", resourceCulture);
            }
        }
        
        public static string RenderPassBase_UM {
            get {
                return ResourceManager.GetString("RenderPassBase_UM", resourceCulture);
            }
        }
        
        public static string RenderPassFilter_DHD {
            get {
                return ResourceManager.GetString("RenderPassFilter_DHD", resourceCulture);
            }
        }
        
        public static string RenderPassFilter_SC {
            get {
                return ResourceManager.GetString("RenderPassFilter_SC", resourceCulture);
            }
        }
        
        public static string RenderPassFilter_TB {
            get {
                return ResourceManager.GetString("RenderPassFilter_TB", resourceCulture);
            }
        }
        
        public static string RenderPassFilter_UM {
            get {
                return ResourceManager.GetString("RenderPassFilter_UM", resourceCulture);
            }
        }
        
        public static string RenderPassSetter_DHD {
            get {
                return ResourceManager.GetString("RenderPassSetter_DHD", resourceCulture);
            }
        }
        
        public static string RenderPassSetter_SC {
            get {
                return ResourceManager.GetString("RenderPassSetter_SC", resourceCulture);
            }
        }
        
        public static string RenderPassSetter_TB {
            get {
                return ResourceManager.GetString("RenderPassSetter_TB", resourceCulture);
            }
        }
        
        public static string RenderPassSetter_TB_DefaultName {
            get {
                return ResourceManager.GetString("RenderPassSetter_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string RenderPassSetter_UM {
            get {
                return ResourceManager.GetString("RenderPassSetter_UM", resourceCulture);
            }
        }
        
        public static string RenderSnapshotNode_DHD {
            get {
                return ResourceManager.GetString("RenderSnapshotNode_DHD", resourceCulture);
            }
        }
        
        public static string RenderSnapshotNode_LG {
            get {
                return ResourceManager.GetString("RenderSnapshotNode_LG", resourceCulture);
            }
        }
        
        public static string RenderSnapshotNode_SC {
            get {
                return ResourceManager.GetString("RenderSnapshotNode_SC", resourceCulture);
            }
        }
        
        public static string RenderSnapshotNode_TB {
            get {
                return ResourceManager.GetString("RenderSnapshotNode_TB", resourceCulture);
            }
        }
        
        public static string RenderSnapshotNode_UM {
            get {
                return ResourceManager.GetString("RenderSnapshotNode_UM", resourceCulture);
            }
        }
        
        public static string RenderTarget_DHD {
            get {
                return ResourceManager.GetString("RenderTarget_DHD", resourceCulture);
            }
        }
        
        public static string RenderTarget_LG {
            get {
                return ResourceManager.GetString("RenderTarget_LG", resourceCulture);
            }
        }
        
        public static string RenderTarget_SC {
            get {
                return ResourceManager.GetString("RenderTarget_SC", resourceCulture);
            }
        }
        
        public static string RenderTarget_TB {
            get {
                return ResourceManager.GetString("RenderTarget_TB", resourceCulture);
            }
        }
        
        public static string RenderTarget_UM {
            get {
                return ResourceManager.GetString("RenderTarget_UM", resourceCulture);
            }
        }
        
        public static string RenderTargetRef_DHD {
            get {
                return ResourceManager.GetString("RenderTargetRef_DHD", resourceCulture);
            }
        }
        
        public static string RenderTargetRef_LG {
            get {
                return ResourceManager.GetString("RenderTargetRef_LG", resourceCulture);
            }
        }
        
        public static string RenderTargetRef_SC {
            get {
                return ResourceManager.GetString("RenderTargetRef_SC", resourceCulture);
            }
        }
        
        public static string RenderTargetRef_TB {
            get {
                return ResourceManager.GetString("RenderTargetRef_TB", resourceCulture);
            }
        }
        
        public static string RenderTargetRef_UM {
            get {
                return ResourceManager.GetString("RenderTargetRef_UM", resourceCulture);
            }
        }
        
        public static string RenderTextureText_DHD {
            get {
                return ResourceManager.GetString("RenderTextureText_DHD", resourceCulture);
            }
        }
        
        public static string RenderTextureText_LG {
            get {
                return ResourceManager.GetString("RenderTextureText_LG", resourceCulture);
            }
        }
        
        public static string RenderTextureText_SC {
            get {
                return ResourceManager.GetString("RenderTextureText_SC", resourceCulture);
            }
        }
        
        public static string RenderTextureText_SC2 {
            get {
                return ResourceManager.GetString("RenderTextureText_SC2", resourceCulture);
            }
        }
        
        public static string RenderTextureText_TB {
            get {
                return ResourceManager.GetString("RenderTextureText_TB", resourceCulture);
            }
        }
        
        public static string RenderTextureText_TB_DefaultName {
            get {
                return ResourceManager.GetString("RenderTextureText_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string RenderTextureText_UM {
            get {
                return ResourceManager.GetString("RenderTextureText_UM", resourceCulture);
            }
        }
        
        public static string RenderTextureText_UM2 {
            get {
                return ResourceManager.GetString("RenderTextureText_UM2", resourceCulture);
            }
        }
        
        public static string ResourceLinker_DHD {
            get {
                return ResourceManager.GetString("ResourceLinker_DHD", resourceCulture);
            }
        }
        
        public static string ResourceLinker_SC {
            get {
                return ResourceManager.GetString("ResourceLinker_SC", resourceCulture);
            }
        }
        
        public static string ResourceLinker_TB {
            get {
                return ResourceManager.GetString("ResourceLinker_TB", resourceCulture);
            }
        }
        
        public static string ResourceLinker_TB_DefaultName {
            get {
                return ResourceManager.GetString("ResourceLinker_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ResourceLinker_UM {
            get {
                return ResourceManager.GetString("ResourceLinker_UM", resourceCulture);
            }
        }
        
        public static string RGBA2Color_DHD {
            get {
                return ResourceManager.GetString("RGBA2Color_DHD", resourceCulture);
            }
        }
        
        public static string RGBA2Color_SC {
            get {
                return ResourceManager.GetString("RGBA2Color_SC", resourceCulture);
            }
        }
        
        public static string RGBA2Color_TB {
            get {
                return ResourceManager.GetString("RGBA2Color_TB", resourceCulture);
            }
        }
        
        public static string RGBA2Color_UM {
            get {
                return ResourceManager.GetString("RGBA2Color_UM", resourceCulture);
            }
        }
        
        public static string Scatter_DHD {
            get {
                return ResourceManager.GetString("Scatter_DHD", resourceCulture);
            }
        }
        
        public static string Scatter_TB {
            get {
                return ResourceManager.GetString("Scatter_TB", resourceCulture);
            }
        }
        
        public static string Scatter_TB_DefaultName {
            get {
                return ResourceManager.GetString("Scatter_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string SceneLayer_DHD {
            get {
                return ResourceManager.GetString("SceneLayer_DHD", resourceCulture);
            }
        }
        
        public static string SceneLayer_SC {
            get {
                return ResourceManager.GetString("SceneLayer_SC", resourceCulture);
            }
        }
        
        public static string SceneLayer_TB {
            get {
                return ResourceManager.GetString("SceneLayer_TB", resourceCulture);
            }
        }
        
        public static string SceneLayer_UM {
            get {
                return ResourceManager.GetString("SceneLayer_UM", resourceCulture);
            }
        }
        
        public static string ScenePort_DHD {
            get {
                return ResourceManager.GetString("ScenePort_DHD", resourceCulture);
            }
        }
        
        public static string ScenePort_Exposed_Animation_Tooltip {
            get {
                return ResourceManager.GetString("ScenePort_Exposed_Animation_Tooltip", resourceCulture);
            }
        }
        
        public static string ScenePort_SC {
            get {
                return ResourceManager.GetString("ScenePort_SC", resourceCulture);
            }
        }
        
        public static string ScenePort_TB {
            get {
                return ResourceManager.GetString("ScenePort_TB", resourceCulture);
            }
        }
        
        public static string ScenePort_TB_DefaultName {
            get {
                return ResourceManager.GetString("ScenePort_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ScenePort_UM {
            get {
                return ResourceManager.GetString("ScenePort_UM", resourceCulture);
            }
        }
        
        public static string ScenePort_UM2 {
            get {
                return ResourceManager.GetString("ScenePort_UM2", resourceCulture);
            }
        }
        
        public static string ScenePortBase_TB {
            get {
                return ResourceManager.GetString("ScenePortBase_TB", resourceCulture);
            }
        }
        
        public static string ScenePortContainerRoot_TB {
            get {
                return ResourceManager.GetString("ScenePortContainerRoot_TB", resourceCulture);
            }
        }
        
        public static string Script_Comment_changed_field {
            get {
                return ResourceManager.GetString("Script_Comment_changed_field", resourceCulture);
            }
        }
        
        public static string Script_Comment_constructor {
            get {
                return ResourceManager.GetString("Script_Comment_constructor", resourceCulture);
            }
        }
    }
}
