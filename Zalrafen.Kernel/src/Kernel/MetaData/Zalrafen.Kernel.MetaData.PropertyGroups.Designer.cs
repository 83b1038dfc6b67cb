namespace Zalrafen.Kernel.MetaData {
    public partial class PropertyGroups {
        
        public static string PgFlipbookControl_PSL2 {
            get {
                return ResourceManager.GetString("PgFlipbookControl_PSL2", resourceCulture);
            }
        }
        
        public static string PgFlipbookControl_PSL3 {
            get {
                return ResourceManager.GetString("PgFlipbookControl_PSL3", resourceCulture);
            }
        }
        
        public static string PgFlipbookControl_PSL4 {
            get {
                return ResourceManager.GetString("PgFlipbookControl_PSL4", resourceCulture);
            }
        }
        
        public static string PgFlipbookControlFrameIndexer_DN {
            get {
                return ResourceManager.GetString("PgFlipbookControlFrameIndexer_DN", resourceCulture);
            }
        }
        
        public static string PgFlipbookControlPercentageIndexer_DN {
            get {
                return ResourceManager.GetString("PgFlipbookControlPercentageIndexer_DN", resourceCulture);
            }
        }
        
        public static string PgFlipbookControlPlayer_DN {
            get {
                return ResourceManager.GetString("PgFlipbookControlPlayer_DN", resourceCulture);
            }
        }
        
        public static string PgFlipbookControlProperty_DN {
            get {
                return ResourceManager.GetString("PgFlipbookControlProperty_DN", resourceCulture);
            }
        }
        
        public static string PgForceShape_DN {
            get {
                return ResourceManager.GetString("PgForceShape_DN", resourceCulture);
            }
        }
        
        public static string PgForceShapeAxis_DN {
            get {
                return ResourceManager.GetString("PgForceShapeAxis_DN", resourceCulture);
            }
        }
        
        public static string PgForceShapePlane_DN {
            get {
                return ResourceManager.GetString("PgForceShapePlane_DN", resourceCulture);
            }
        }
        
        public static string PgForceShapeSphere_DN {
            get {
                return ResourceManager.GetString("PgForceShapeSphere_DN", resourceCulture);
            }
        }
        
        public static string PgFxaa_DN {
            get {
                return ResourceManager.GetString("PgFxaa_DN", resourceCulture);
            }
        }
        
        public static string PgGeometryProperty_DN {
            get {
                return ResourceManager.GetString("PgGeometryProperty_DN", resourceCulture);
            }
        }
        
        public static string PgGradient1D_DN {
            get {
                return ResourceManager.GetString("PgGradient1D_DN", resourceCulture);
            }
        }
        
        public static string PgHatchShader_DN {
            get {
                return ResourceManager.GetString("PgHatchShader_DN", resourceCulture);
            }
        }
        
        public static string PgHatchShader_TAG {
            get {
                return ResourceManager.GetString("PgHatchShader_TAG", resourceCulture);
            }
        }
        
        public static string PgHmdSubsets_DHD {
            get {
                return ResourceManager.GetString("PgHmdSubsets_DHD", resourceCulture);
            }
        }
        
        public static string PgHmdSubsets_DHT {
            get {
                return ResourceManager.GetString("PgHmdSubsets_DHT", resourceCulture);
            }
        }
        
        public static string PgHmdSubsets_DN {
            get {
                return ResourceManager.GetString("PgHmdSubsets_DN", resourceCulture);
            }
        }
        
        public static string PgIblf_DHD {
            get {
                return ResourceManager.GetString("PgIblf_DHD", resourceCulture);
            }
        }
        
        public static string PgIblf_DHT {
            get {
                return ResourceManager.GetString("PgIblf_DHT", resourceCulture);
            }
        }
        
        public static string PgIblf_SC {
            get {
                return ResourceManager.GetString("PgIblf_SC", resourceCulture);
            }
        }
        
        public static string PgIblf_UM {
            get {
                return ResourceManager.GetString("PgIblf_UM", resourceCulture);
            }
        }
        
        public static string PgIblfSimple_DN {
            get {
                return ResourceManager.GetString("PgIblfSimple_DN", resourceCulture);
            }
        }
        
        public static string PgIblfSimple_PSD {
            get {
                return ResourceManager.GetString("PgIblfSimple_PSD", resourceCulture);
            }
        }
        
        public static string PgIblfSimple_PSD2 {
            get {
                return ResourceManager.GetString("PgIblfSimple_PSD2", resourceCulture);
            }
        }
        
        public static string PgIblfSimple_PSL {
            get {
                return ResourceManager.GetString("PgIblfSimple_PSL", resourceCulture);
            }
        }
        
        public static string PgIblfSimple_PSL2 {
            get {
                return ResourceManager.GetString("PgIblfSimple_PSL2", resourceCulture);
            }
        }
        
        public static string PgImageBasedLighting_DN {
            get {
                return ResourceManager.GetString("PgImageBasedLighting_DN", resourceCulture);
            }
        }
        
        public static string PgImageBasedLighting_PSD {
            get {
                return ResourceManager.GetString("PgImageBasedLighting_PSD", resourceCulture);
            }
        }
        
        public static string PgImageBasedLighting_PSD2 {
            get {
                return ResourceManager.GetString("PgImageBasedLighting_PSD2", resourceCulture);
            }
        }
        
        public static string PgImageBasedLighting_PSL {
            get {
                return ResourceManager.GetString("PgImageBasedLighting_PSL", resourceCulture);
            }
        }
        
        public static string PgImageBasedLighting_PSL2 {
            get {
                return ResourceManager.GetString("PgImageBasedLighting_PSL2", resourceCulture);
            }
        }
        
        public static string PgImageBasedLightingIrradiance_DN {
            get {
                return ResourceManager.GetString("PgImageBasedLightingIrradiance_DN", resourceCulture);
            }
        }
        
        public static string PgImageBasedLightingIrradiance_TAG {
            get {
                return ResourceManager.GetString("PgImageBasedLightingIrradiance_TAG", resourceCulture);
            }
        }
        
        public static string PgImageBasedLightingSpecular_DN {
            get {
                return ResourceManager.GetString("PgImageBasedLightingSpecular_DN", resourceCulture);
            }
        }
        
        public static string PgImageBasedLightingSpecular_TAG {
            get {
                return ResourceManager.GetString("PgImageBasedLightingSpecular_TAG", resourceCulture);
            }
        }
        
        public static string PgInternalTexture_DN {
            get {
                return ResourceManager.GetString("PgInternalTexture_DN", resourceCulture);
            }
        }
        
        public static string PgIppBlur_DHD {
            get {
                return ResourceManager.GetString("PgIppBlur_DHD", resourceCulture);
            }
        }
        
        public static string PgIppBlur_DHT {
            get {
                return ResourceManager.GetString("PgIppBlur_DHT", resourceCulture);
            }
        }
        
        public static string PgIppBlur_DN {
            get {
                return ResourceManager.GetString("PgIppBlur_DN", resourceCulture);
            }
        }
        
        public static string PgIppBlur_SC {
            get {
                return ResourceManager.GetString("PgIppBlur_SC", resourceCulture);
            }
        }
        
        public static string PgIppBlur_TAG {
            get {
                return ResourceManager.GetString("PgIppBlur_TAG", resourceCulture);
            }
        }
        
        public static string PgIppBlur_UM {
            get {
                return ResourceManager.GetString("PgIppBlur_UM", resourceCulture);
            }
        }
        
        public static string PgIppCrashZoom_DHD {
            get {
                return ResourceManager.GetString("PgIppCrashZoom_DHD", resourceCulture);
            }
        }
        
        public static string PgIppCrashZoom_DHT {
            get {
                return ResourceManager.GetString("PgIppCrashZoom_DHT", resourceCulture);
            }
        }
        
        public static string PgIppCrashZoom_DN {
            get {
                return ResourceManager.GetString("PgIppCrashZoom_DN", resourceCulture);
            }
        }
        
        public static string PgIppCrashZoom_SC {
            get {
                return ResourceManager.GetString("PgIppCrashZoom_SC", resourceCulture);
            }
        }
        
        public static string PgIppCrashZoom_TAG {
            get {
                return ResourceManager.GetString("PgIppCrashZoom_TAG", resourceCulture);
            }
        }
        
        public static string PgIppCrashZoom_UM {
            get {
                return ResourceManager.GetString("PgIppCrashZoom_UM", resourceCulture);
            }
        }
        
        public static string PgIppDelay_DHD {
            get {
                return ResourceManager.GetString("PgIppDelay_DHD", resourceCulture);
            }
        }
        
        public static string PgIppDelay_DHT {
            get {
                return ResourceManager.GetString("PgIppDelay_DHT", resourceCulture);
            }
        }
        
        public static string PgIppDelay_DN {
            get {
                return ResourceManager.GetString("PgIppDelay_DN", resourceCulture);
            }
        }
        
        public static string PgIppDelay_SC {
            get {
                return ResourceManager.GetString("PgIppDelay_SC", resourceCulture);
            }
        }
        
        public static string PgIppDelay_TAG {
            get {
                return ResourceManager.GetString("PgIppDelay_TAG", resourceCulture);
            }
        }
        
        public static string PgIppDelay_UM {
            get {
                return ResourceManager.GetString("PgIppDelay_UM", resourceCulture);
            }
        }
        
        public static string PgIppDropshadow_DHD {
            get {
                return ResourceManager.GetString("PgIppDropshadow_DHD", resourceCulture);
            }
        }
        
        public static string PgIppDropshadow_DHT {
            get {
                return ResourceManager.GetString("PgIppDropshadow_DHT", resourceCulture);
            }
        }
        
        public static string PgIppDropshadow_DN {
            get {
                return ResourceManager.GetString("PgIppDropshadow_DN", resourceCulture);
            }
        }
        
        public static string PgIppDropshadow_PSL {
            get {
                return ResourceManager.GetString("PgIppDropshadow_PSL", resourceCulture);
            }
        }
        
        public static string PgIppDropshadow_PSL2 {
            get {
                return ResourceManager.GetString("PgIppDropshadow_PSL2", resourceCulture);
            }
        }
        
        public static string PgIppDropshadow_PSL3 {
            get {
                return ResourceManager.GetString("PgIppDropshadow_PSL3", resourceCulture);
            }
        }
        
        public static string PgIppDropshadow_SC {
            get {
                return ResourceManager.GetString("PgIppDropshadow_SC", resourceCulture);
            }
        }
        
        public static string PgIppDropshadow_TAG {
            get {
                return ResourceManager.GetString("PgIppDropshadow_TAG", resourceCulture);
            }
        }
        
        public static string PgIppDropshadow_UM {
            get {
                return ResourceManager.GetString("PgIppDropshadow_UM", resourceCulture);
            }
        }
        
        public static string PgIppEdgeDetect_DHD {
            get {
                return ResourceManager.GetString("PgIppEdgeDetect_DHD", resourceCulture);
            }
        }
        
        public static string PgIppEdgeDetect_DHT {
            get {
                return ResourceManager.GetString("PgIppEdgeDetect_DHT", resourceCulture);
            }
        }
        
        public static string PgIppEdgeDetect_DN {
            get {
                return ResourceManager.GetString("PgIppEdgeDetect_DN", resourceCulture);
            }
        }
        
        public static string PgIppEdgeDetect_SC {
            get {
                return ResourceManager.GetString("PgIppEdgeDetect_SC", resourceCulture);
            }
        }
        
        public static string PgIppEdgeDetect_TAG {
            get {
                return ResourceManager.GetString("PgIppEdgeDetect_TAG", resourceCulture);
            }
        }
        
        public static string PgIppEdgeDetect_UM {
            get {
                return ResourceManager.GetString("PgIppEdgeDetect_UM", resourceCulture);
            }
        }
        
        public static string PgIppEffect_DHD {
            get {
                return ResourceManager.GetString("PgIppEffect_DHD", resourceCulture);
            }
        }
        
        public static string PgIppEffect_UM {
            get {
                return ResourceManager.GetString("PgIppEffect_UM", resourceCulture);
            }
        }
        
        public static string PgIppFeedback_DHD {
            get {
                return ResourceManager.GetString("PgIppFeedback_DHD", resourceCulture);
            }
        }
        
        public static string PgIppFeedback_DHT {
            get {
                return ResourceManager.GetString("PgIppFeedback_DHT", resourceCulture);
            }
        }
        
        public static string PgIppFeedback_DN {
            get {
                return ResourceManager.GetString("PgIppFeedback_DN", resourceCulture);
            }
        }
        
        public static string PgIppFeedback_SC {
            get {
                return ResourceManager.GetString("PgIppFeedback_SC", resourceCulture);
            }
        }
        
        public static string PgIppFeedback_TAG {
            get {
                return ResourceManager.GetString("PgIppFeedback_TAG", resourceCulture);
            }
        }
        
        public static string PgIppFeedback_UM {
            get {
                return ResourceManager.GetString("PgIppFeedback_UM", resourceCulture);
            }
        }
        
        public static string PgIppFeedbackDistortion_DHD {
            get {
                return ResourceManager.GetString("PgIppFeedbackDistortion_DHD", resourceCulture);
            }
        }
        
        public static string PgIppFeedbackDistortion_DHT {
            get {
                return ResourceManager.GetString("PgIppFeedbackDistortion_DHT", resourceCulture);
            }
        }
        
        public static string PgIppFeedbackDistortion_DN {
            get {
                return ResourceManager.GetString("PgIppFeedbackDistortion_DN", resourceCulture);
            }
        }
        
        public static string PgIppFeedbackDistortion_SC {
            get {
                return ResourceManager.GetString("PgIppFeedbackDistortion_SC", resourceCulture);
            }
        }
        
        public static string PgIppFeedbackDistortion_UM {
            get {
                return ResourceManager.GetString("PgIppFeedbackDistortion_UM", resourceCulture);
            }
        }
        
        public static string PgIppGain_DHD {
            get {
                return ResourceManager.GetString("PgIppGain_DHD", resourceCulture);
            }
        }
        
        public static string PgIppGain_DHT {
            get {
                return ResourceManager.GetString("PgIppGain_DHT", resourceCulture);
            }
        }
        
        public static string PgIppGain_DN {
            get {
                return ResourceManager.GetString("PgIppGain_DN", resourceCulture);
            }
        }
        
        public static string PgIppGain_SC {
            get {
                return ResourceManager.GetString("PgIppGain_SC", resourceCulture);
            }
        }
        
        public static string PgIppGain_TAG {
            get {
                return ResourceManager.GetString("PgIppGain_TAG", resourceCulture);
            }
        }
        
        public static string PgIppGain_UM {
            get {
                return ResourceManager.GetString("PgIppGain_UM", resourceCulture);
            }
        }
        
        public static string PgIppGlare_DHD {
            get {
                return ResourceManager.GetString("PgIppGlare_DHD", resourceCulture);
            }
        }
        
        public static string PgIppGlare_DHT {
            get {
                return ResourceManager.GetString("PgIppGlare_DHT", resourceCulture);
            }
        }
        
        public static string PgIppGlare_DN {
            get {
                return ResourceManager.GetString("PgIppGlare_DN", resourceCulture);
            }
        }
        
        public static string PgIppGlare_SC {
            get {
                return ResourceManager.GetString("PgIppGlare_SC", resourceCulture);
            }
        }
        
        public static string PgIppGlare_TAG {
            get {
                return ResourceManager.GetString("PgIppGlare_TAG", resourceCulture);
            }
        }
        
        public static string PgIppGlare_UM {
            get {
                return ResourceManager.GetString("PgIppGlare_UM", resourceCulture);
            }
        }
        
        public static string PgIppGray_DHD {
            get {
                return ResourceManager.GetString("PgIppGray_DHD", resourceCulture);
            }
        }
        
        public static string PgIppGray_DHT {
            get {
                return ResourceManager.GetString("PgIppGray_DHT", resourceCulture);
            }
        }
        
        public static string PgIppGray_DN {
            get {
                return ResourceManager.GetString("PgIppGray_DN", resourceCulture);
            }
        }
        
        public static string PgIppGray_PSL {
            get {
                return ResourceManager.GetString("PgIppGray_PSL", resourceCulture);
            }
        }
        
        public static string PgIppGray_PSL2 {
            get {
                return ResourceManager.GetString("PgIppGray_PSL2", resourceCulture);
            }
        }
        
        public static string PgIppGray_PSL3 {
            get {
                return ResourceManager.GetString("PgIppGray_PSL3", resourceCulture);
            }
        }
        
        public static string PgIppGray_PSL4 {
            get {
                return ResourceManager.GetString("PgIppGray_PSL4", resourceCulture);
            }
        }
        
        public static string PgIppGray_PSL5 {
            get {
                return ResourceManager.GetString("PgIppGray_PSL5", resourceCulture);
            }
        }
        
        public static string PgIppGray_PSL6 {
            get {
                return ResourceManager.GetString("PgIppGray_PSL6", resourceCulture);
            }
        }
        
        public static string PgIppGray_SC {
            get {
                return ResourceManager.GetString("PgIppGray_SC", resourceCulture);
            }
        }
        
        public static string PgIppGray_TAG {
            get {
                return ResourceManager.GetString("PgIppGray_TAG", resourceCulture);
            }
        }
        
        public static string PgIppGray_UM {
            get {
                return ResourceManager.GetString("PgIppGray_UM", resourceCulture);
            }
        }
        
        public static string PgIppHSV_DHD {
            get {
                return ResourceManager.GetString("PgIppHSV_DHD", resourceCulture);
            }
        }
        
        public static string PgIppHSV_DHT {
            get {
                return ResourceManager.GetString("PgIppHSV_DHT", resourceCulture);
            }
        }
        
        public static string PgIppHSV_DN {
            get {
                return ResourceManager.GetString("PgIppHSV_DN", resourceCulture);
            }
        }
        
        public static string PgIppHSV_SC {
            get {
                return ResourceManager.GetString("PgIppHSV_SC", resourceCulture);
            }
        }
        
        public static string PgIppHSV_TAG {
            get {
                return ResourceManager.GetString("PgIppHSV_TAG", resourceCulture);
            }
        }
        
        public static string PgIppHSV_UM {
            get {
                return ResourceManager.GetString("PgIppHSV_UM", resourceCulture);
            }
        }
        
        public static string PgIppInvert_DHD {
            get {
                return ResourceManager.GetString("PgIppInvert_DHD", resourceCulture);
            }
        }
        
        public static string PgIppInvert_DHT {
            get {
                return ResourceManager.GetString("PgIppInvert_DHT", resourceCulture);
            }
        }
        
        public static string PgIppInvert_DN {
            get {
                return ResourceManager.GetString("PgIppInvert_DN", resourceCulture);
            }
        }
        
        public static string PgIppInvert_PSL {
            get {
                return ResourceManager.GetString("PgIppInvert_PSL", resourceCulture);
            }
        }
        
        public static string PgIppInvert_PSL2 {
            get {
                return ResourceManager.GetString("PgIppInvert_PSL2", resourceCulture);
            }
        }
        
        public static string PgIppInvert_SC {
            get {
                return ResourceManager.GetString("PgIppInvert_SC", resourceCulture);
            }
        }
        
        public static string PgIppInvert_TAG {
            get {
                return ResourceManager.GetString("PgIppInvert_TAG", resourceCulture);
            }
        }
        
        public static string PgIppInvert_UM {
            get {
                return ResourceManager.GetString("PgIppInvert_UM", resourceCulture);
            }
        }
        
        public static string PgIppLiftGain_DHD {
            get {
                return ResourceManager.GetString("PgIppLiftGain_DHD", resourceCulture);
            }
        }
        
        public static string PgIppLiftGain_DHT {
            get {
                return ResourceManager.GetString("PgIppLiftGain_DHT", resourceCulture);
            }
        }
        
        public static string PgIppLiftGain_DN {
            get {
                return ResourceManager.GetString("PgIppLiftGain_DN", resourceCulture);
            }
        }
        
        public static string PgIppLiftGain_SC {
            get {
                return ResourceManager.GetString("PgIppLiftGain_SC", resourceCulture);
            }
        }
        
        public static string PgIppLiftGain_TAG {
            get {
                return ResourceManager.GetString("PgIppLiftGain_TAG", resourceCulture);
            }
        }
        
        public static string PgIppLiftGain_UM {
            get {
                return ResourceManager.GetString("PgIppLiftGain_UM", resourceCulture);
            }
        }
        
        public static string PgIppMask_DHD {
            get {
                return ResourceManager.GetString("PgIppMask_DHD", resourceCulture);
            }
        }
        
        public static string PgIppMask_DHT {
            get {
                return ResourceManager.GetString("PgIppMask_DHT", resourceCulture);
            }
        }
        
        public static string PgIppMask_DN {
            get {
                return ResourceManager.GetString("PgIppMask_DN", resourceCulture);
            }
        }
        
        public static string PgIppMask_SC {
            get {
                return ResourceManager.GetString("PgIppMask_SC", resourceCulture);
            }
        }
        
        public static string PgIppMask_TAG {
            get {
                return ResourceManager.GetString("PgIppMask_TAG", resourceCulture);
            }
        }
        
        public static string PgIppMask_UM {
            get {
                return ResourceManager.GetString("PgIppMask_UM", resourceCulture);
            }
        }
        
        public static string PgIppMaskBorder_DHD {
            get {
                return ResourceManager.GetString("PgIppMaskBorder_DHD", resourceCulture);
            }
        }
        
        public static string PgIppMaskBorder_DHT {
            get {
                return ResourceManager.GetString("PgIppMaskBorder_DHT", resourceCulture);
            }
        }
        
        public static string PgIppMaskBorder_DN {
            get {
                return ResourceManager.GetString("PgIppMaskBorder_DN", resourceCulture);
            }
        }
        
        public static string PgIppMaskBorder_PSL {
            get {
                return ResourceManager.GetString("PgIppMaskBorder_PSL", resourceCulture);
            }
        }
        
        public static string PgIppMaskBorder_PSL2 {
            get {
                return ResourceManager.GetString("PgIppMaskBorder_PSL2", resourceCulture);
            }
        }
        
        public static string PgIppMaskBorder_PSL3 {
            get {
                return ResourceManager.GetString("PgIppMaskBorder_PSL3", resourceCulture);
            }
        }
        
        public static string PgIppMaskBorder_SC {
            get {
                return ResourceManager.GetString("PgIppMaskBorder_SC", resourceCulture);
            }
        }
        
        public static string PgIppMaskBorder_TAG {
            get {
                return ResourceManager.GetString("PgIppMaskBorder_TAG", resourceCulture);
            }
        }
        
        public static string PgIppMaskBorder_UM {
            get {
                return ResourceManager.GetString("PgIppMaskBorder_UM", resourceCulture);
            }
        }
        
        public static string PgIppMaskedGroup_DHD {
            get {
                return ResourceManager.GetString("PgIppMaskedGroup_DHD", resourceCulture);
            }
        }
        
        public static string PgIppMaskedGroup_DHT {
            get {
                return ResourceManager.GetString("PgIppMaskedGroup_DHT", resourceCulture);
            }
        }
        
        public static string PgIppMaskedGroup_DN {
            get {
                return ResourceManager.GetString("PgIppMaskedGroup_DN", resourceCulture);
            }
        }
        
        public static string PgIppMaskedGroup_SC {
            get {
                return ResourceManager.GetString("PgIppMaskedGroup_SC", resourceCulture);
            }
        }
        
        public static string PgIppMaskedGroup_TAG {
            get {
                return ResourceManager.GetString("PgIppMaskedGroup_TAG", resourceCulture);
            }
        }
        
        public static string PgIppMaskedGroup_UM {
            get {
                return ResourceManager.GetString("PgIppMaskedGroup_UM", resourceCulture);
            }
        }
        
        public static string PgIppMaskSelf_DHD {
            get {
                return ResourceManager.GetString("PgIppMaskSelf_DHD", resourceCulture);
            }
        }
        
        public static string PgIppMaskSelf_DHT {
            get {
                return ResourceManager.GetString("PgIppMaskSelf_DHT", resourceCulture);
            }
        }
        
        public static string PgIppMaskSelf_DN {
            get {
                return ResourceManager.GetString("PgIppMaskSelf_DN", resourceCulture);
            }
        }
        
        public static string PgIppMaskSelf_SC {
            get {
                return ResourceManager.GetString("PgIppMaskSelf_SC", resourceCulture);
            }
        }
        
        public static string PgIppMaskSelf_TAG {
            get {
                return ResourceManager.GetString("PgIppMaskSelf_TAG", resourceCulture);
            }
        }
        
        public static string PgIppMaskSelf_UM {
            get {
                return ResourceManager.GetString("PgIppMaskSelf_UM", resourceCulture);
            }
        }
        
        public static string PgIppMaskVignette_DHD {
            get {
                return ResourceManager.GetString("PgIppMaskVignette_DHD", resourceCulture);
            }
        }
        
        public static string PgIppMaskVignette_DHT {
            get {
                return ResourceManager.GetString("PgIppMaskVignette_DHT", resourceCulture);
            }
        }
        
        public static string PgIppMaskVignette_DN {
            get {
                return ResourceManager.GetString("PgIppMaskVignette_DN", resourceCulture);
            }
        }
        
        public static string PgIppMaskVignette_PSL {
            get {
                return ResourceManager.GetString("PgIppMaskVignette_PSL", resourceCulture);
            }
        }
        
        public static string PgIppMaskVignette_PSL2 {
            get {
                return ResourceManager.GetString("PgIppMaskVignette_PSL2", resourceCulture);
            }
        }
        
        public static string PgIppMaskVignette_PSL3 {
            get {
                return ResourceManager.GetString("PgIppMaskVignette_PSL3", resourceCulture);
            }
        }
        
        public static string PgIppMaskVignette_SC {
            get {
                return ResourceManager.GetString("PgIppMaskVignette_SC", resourceCulture);
            }
        }
        
        public static string PgIppMaskVignette_TAG {
            get {
                return ResourceManager.GetString("PgIppMaskVignette_TAG", resourceCulture);
            }
        }
        
        public static string PgIppMaskVignette_UM {
            get {
                return ResourceManager.GetString("PgIppMaskVignette_UM", resourceCulture);
            }
        }
        
        public static string PgIppMosaic_DHD {
            get {
                return ResourceManager.GetString("PgIppMosaic_DHD", resourceCulture);
            }
        }
        
        public static string PgIppMosaic_DHT {
            get {
                return ResourceManager.GetString("PgIppMosaic_DHT", resourceCulture);
            }
        }
        
        public static string PgIppMosaic_DN {
            get {
                return ResourceManager.GetString("PgIppMosaic_DN", resourceCulture);
            }
        }
        
        public static string PgIppMosaic_SC {
            get {
                return ResourceManager.GetString("PgIppMosaic_SC", resourceCulture);
            }
        }
        
        public static string PgIppMosaic_TAG {
            get {
                return ResourceManager.GetString("PgIppMosaic_TAG", resourceCulture);
            }
        }
        
        public static string PgIppMosaic_UM {
            get {
                return ResourceManager.GetString("PgIppMosaic_UM", resourceCulture);
            }
        }
        
        public static string PgIppMosaic2_DHD {
            get {
                return ResourceManager.GetString("PgIppMosaic2_DHD", resourceCulture);
            }
        }
        
        public static string PgIppMosaic2_DHT {
            get {
                return ResourceManager.GetString("PgIppMosaic2_DHT", resourceCulture);
            }
        }
        
        public static string PgIppMosaic2_DN {
            get {
                return ResourceManager.GetString("PgIppMosaic2_DN", resourceCulture);
            }
        }
        
        public static string PgIppMosaic2_SC {
            get {
                return ResourceManager.GetString("PgIppMosaic2_SC", resourceCulture);
            }
        }
        
        public static string PgIppMosaic2_TAG {
            get {
                return ResourceManager.GetString("PgIppMosaic2_TAG", resourceCulture);
            }
        }
        
        public static string PgIppMosaic2_UM {
            get {
                return ResourceManager.GetString("PgIppMosaic2_UM", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeHSV_DHD {
            get {
                return ResourceManager.GetString("PgIppPosterizeHSV_DHD", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeHSV_DHT {
            get {
                return ResourceManager.GetString("PgIppPosterizeHSV_DHT", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeHSV_DN {
            get {
                return ResourceManager.GetString("PgIppPosterizeHSV_DN", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeHSV_SC {
            get {
                return ResourceManager.GetString("PgIppPosterizeHSV_SC", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeHSV_TAG {
            get {
                return ResourceManager.GetString("PgIppPosterizeHSV_TAG", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeHSV_UM {
            get {
                return ResourceManager.GetString("PgIppPosterizeHSV_UM", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeRGB_DHD {
            get {
                return ResourceManager.GetString("PgIppPosterizeRGB_DHD", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeRGB_DHT {
            get {
                return ResourceManager.GetString("PgIppPosterizeRGB_DHT", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeRGB_DN {
            get {
                return ResourceManager.GetString("PgIppPosterizeRGB_DN", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeRGB_SC {
            get {
                return ResourceManager.GetString("PgIppPosterizeRGB_SC", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeRGB_TAG {
            get {
                return ResourceManager.GetString("PgIppPosterizeRGB_TAG", resourceCulture);
            }
        }
        
        public static string PgIppPosterizeRGB_UM {
            get {
                return ResourceManager.GetString("PgIppPosterizeRGB_UM", resourceCulture);
            }
        }
        
        public static string PgIppRgbNoise_DHD {
            get {
                return ResourceManager.GetString("PgIppRgbNoise_DHD", resourceCulture);
            }
        }
        
        public static string PgIppRgbNoise_DHT {
            get {
                return ResourceManager.GetString("PgIppRgbNoise_DHT", resourceCulture);
            }
        }
        
        public static string PgIppRgbNoise_DN {
            get {
                return ResourceManager.GetString("PgIppRgbNoise_DN", resourceCulture);
            }
        }
        
        public static string PgIppRgbNoise_SC {
            get {
                return ResourceManager.GetString("PgIppRgbNoise_SC", resourceCulture);
            }
        }
        
        public static string PgIppRgbNoise_TAG {
            get {
                return ResourceManager.GetString("PgIppRgbNoise_TAG", resourceCulture);
            }
        }
        
        public static string PgIppRgbNoise_UM {
            get {
                return ResourceManager.GetString("PgIppRgbNoise_UM", resourceCulture);
            }
        }
        
        public static string PgIppUvBump_DHD {
            get {
                return ResourceManager.GetString("PgIppUvBump_DHD", resourceCulture);
            }
        }
        
        public static string PgIppUvBump_DHT {
            get {
                return ResourceManager.GetString("PgIppUvBump_DHT", resourceCulture);
            }
        }
        
        public static string PgIppUvBump_DN {
            get {
                return ResourceManager.GetString("PgIppUvBump_DN", resourceCulture);
            }
        }
        
        public static string PgIppUvBump_SC {
            get {
                return ResourceManager.GetString("PgIppUvBump_SC", resourceCulture);
            }
        }
        
        public static string PgIppUvBump_TAG {
            get {
                return ResourceManager.GetString("PgIppUvBump_TAG", resourceCulture);
            }
        }
        
        public static string PgIppUvBump_UM {
            get {
                return ResourceManager.GetString("PgIppUvBump_UM", resourceCulture);
            }
        }
        
        public static string PgIppUvChroma_DHD {
            get {
                return ResourceManager.GetString("PgIppUvChroma_DHD", resourceCulture);
            }
        }
        
        public static string PgIppUvChroma_DHT {
            get {
                return ResourceManager.GetString("PgIppUvChroma_DHT", resourceCulture);
            }
        }
        
        public static string PgIppUvChroma_DN {
            get {
                return ResourceManager.GetString("PgIppUvChroma_DN", resourceCulture);
            }
        }
        
        public static string PgIppUvChroma_SC {
            get {
                return ResourceManager.GetString("PgIppUvChroma_SC", resourceCulture);
            }
        }
        
        public static string PgIppUvChroma_TAG {
            get {
                return ResourceManager.GetString("PgIppUvChroma_TAG", resourceCulture);
            }
        }
        
        public static string PgIppUvChroma_UM {
            get {
                return ResourceManager.GetString("PgIppUvChroma_UM", resourceCulture);
            }
        }
        
        public static string PgIppUvDistort_DHD {
            get {
                return ResourceManager.GetString("PgIppUvDistort_DHD", resourceCulture);
            }
        }
        
        public static string PgIppUvDistort_DHT {
            get {
                return ResourceManager.GetString("PgIppUvDistort_DHT", resourceCulture);
            }
        }
    }
}
