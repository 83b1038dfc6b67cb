namespace Zalrafen.Kernel.MetaData {
    public partial class Nodes {
        
        public static string ExprDoubleDynamic_SC {
            get {
                return ResourceManager.GetString("ExprDoubleDynamic_SC", resourceCulture);
            }
        }
        
        public static string ExprDoubleDynamic_SC2 {
            get {
                return ResourceManager.GetString("ExprDoubleDynamic_SC2", resourceCulture);
            }
        }
        
        public static string ExprDoubleDynamic_TB {
            get {
                return ResourceManager.GetString("ExprDoubleDynamic_TB", resourceCulture);
            }
        }
        
        public static string ExprDoubleDynamic_TB_DefaultName {
            get {
                return ResourceManager.GetString("ExprDoubleDynamic_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ExprDoubleDynamic_UM {
            get {
                return ResourceManager.GetString("ExprDoubleDynamic_UM", resourceCulture);
            }
        }
        
        public static string ExpressionBase_DHD {
            get {
                return ResourceManager.GetString("ExpressionBase_DHD", resourceCulture);
            }
        }
        
        public static string ExpressionBase_SC {
            get {
                return ResourceManager.GetString("ExpressionBase_SC", resourceCulture);
            }
        }
        
        public static string ExpressionBase_SC2 {
            get {
                return ResourceManager.GetString("ExpressionBase_SC2", resourceCulture);
            }
        }
        
        public static string ExpressionBase_TB {
            get {
                return ResourceManager.GetString("ExpressionBase_TB", resourceCulture);
            }
        }
        
        public static string ExpressionBase_UM {
            get {
                return ResourceManager.GetString("ExpressionBase_UM", resourceCulture);
            }
        }
        
        public static string ExprFloatABCD_LG {
            get {
                return ResourceManager.GetString("ExprFloatABCD_LG", resourceCulture);
            }
        }
        
        public static string ExprFloatABCD_TB {
            get {
                return ResourceManager.GetString("ExprFloatABCD_TB", resourceCulture);
            }
        }
        
        public static string ExprFloatDynamic_DHD {
            get {
                return ResourceManager.GetString("ExprFloatDynamic_DHD", resourceCulture);
            }
        }
        
        public static string ExprFloatDynamic_SC {
            get {
                return ResourceManager.GetString("ExprFloatDynamic_SC", resourceCulture);
            }
        }
        
        public static string ExprFloatDynamic_SC2 {
            get {
                return ResourceManager.GetString("ExprFloatDynamic_SC2", resourceCulture);
            }
        }
        
        public static string ExprFloatDynamic_TB {
            get {
                return ResourceManager.GetString("ExprFloatDynamic_TB", resourceCulture);
            }
        }
        
        public static string ExprFloatDynamic_TB_DefaultName {
            get {
                return ResourceManager.GetString("ExprFloatDynamic_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ExprFloatDynamic_UM {
            get {
                return ResourceManager.GetString("ExprFloatDynamic_UM", resourceCulture);
            }
        }
        
        public static string ExprIntABCD_LG {
            get {
                return ResourceManager.GetString("ExprIntABCD_LG", resourceCulture);
            }
        }
        
        public static string ExprIntABCD_TB {
            get {
                return ResourceManager.GetString("ExprIntABCD_TB", resourceCulture);
            }
        }
        
        public static string ExprIntDynamic_DHD {
            get {
                return ResourceManager.GetString("ExprIntDynamic_DHD", resourceCulture);
            }
        }
        
        public static string ExprIntDynamic_SC {
            get {
                return ResourceManager.GetString("ExprIntDynamic_SC", resourceCulture);
            }
        }
        
        public static string ExprIntDynamic_SC2 {
            get {
                return ResourceManager.GetString("ExprIntDynamic_SC2", resourceCulture);
            }
        }
        
        public static string ExprIntDynamic_TB {
            get {
                return ResourceManager.GetString("ExprIntDynamic_TB", resourceCulture);
            }
        }
        
        public static string ExprIntDynamic_TB_DefaultName {
            get {
                return ResourceManager.GetString("ExprIntDynamic_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ExprIntDynamic_UM {
            get {
                return ResourceManager.GetString("ExprIntDynamic_UM", resourceCulture);
            }
        }
        
        public static string ExprStringDynamic_DHD {
            get {
                return ResourceManager.GetString("ExprStringDynamic_DHD", resourceCulture);
            }
        }
        
        public static string ExprStringDynamic_SC {
            get {
                return ResourceManager.GetString("ExprStringDynamic_SC", resourceCulture);
            }
        }
        
        public static string ExprStringDynamic_SC2 {
            get {
                return ResourceManager.GetString("ExprStringDynamic_SC2", resourceCulture);
            }
        }
        
        public static string ExprStringDynamic_TB {
            get {
                return ResourceManager.GetString("ExprStringDynamic_TB", resourceCulture);
            }
        }
        
        public static string ExprStringDynamic_TB_DefaultName {
            get {
                return ResourceManager.GetString("ExprStringDynamic_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ExprStringDynamic_UM {
            get {
                return ResourceManager.GetString("ExprStringDynamic_UM", resourceCulture);
            }
        }
        
        public static string ExternalLicense_TB {
            get {
                return ResourceManager.GetString("ExternalLicense_TB", resourceCulture);
            }
        }
        
        public static string ExternalLicense_TB_DefaultName {
            get {
                return ResourceManager.GetString("ExternalLicense_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FFT_DHD {
            get {
                return ResourceManager.GetString("FFT_DHD", resourceCulture);
            }
        }
        
        public static string FFT_LG {
            get {
                return ResourceManager.GetString("FFT_LG", resourceCulture);
            }
        }
        
        public static string FFT_SC {
            get {
                return ResourceManager.GetString("FFT_SC", resourceCulture);
            }
        }
        
        public static string FFT_TB {
            get {
                return ResourceManager.GetString("FFT_TB", resourceCulture);
            }
        }
        
        public static string FFT_UM {
            get {
                return ResourceManager.GetString("FFT_UM", resourceCulture);
            }
        }
        
        public static string Filter_LG {
            get {
                return ResourceManager.GetString("Filter_LG", resourceCulture);
            }
        }
        
        public static string Filter_TB {
            get {
                return ResourceManager.GetString("Filter_TB", resourceCulture);
            }
        }
        
        public static string FilterAdjustHSV_DHD {
            get {
                return ResourceManager.GetString("FilterAdjustHSV_DHD", resourceCulture);
            }
        }
        
        public static string FilterAdjustHSV_LG {
            get {
                return ResourceManager.GetString("FilterAdjustHSV_LG", resourceCulture);
            }
        }
        
        public static string FilterAdjustHSV_TB {
            get {
                return ResourceManager.GetString("FilterAdjustHSV_TB", resourceCulture);
            }
        }
        
        public static string FilterAdjustHSV_TB_DefaultName {
            get {
                return ResourceManager.GetString("FilterAdjustHSV_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FilterBase_DHD {
            get {
                return ResourceManager.GetString("FilterBase_DHD", resourceCulture);
            }
        }
        
        public static string FilterBase_SC {
            get {
                return ResourceManager.GetString("FilterBase_SC", resourceCulture);
            }
        }
        
        public static string FilterBase_SC2 {
            get {
                return ResourceManager.GetString("FilterBase_SC2", resourceCulture);
            }
        }
        
        public static string FilterBase_SC3 {
            get {
                return ResourceManager.GetString("FilterBase_SC3", resourceCulture);
            }
        }
        
        public static string FilterBase_SC4 {
            get {
                return ResourceManager.GetString("FilterBase_SC4", resourceCulture);
            }
        }
        
        public static string FilterBase_SC5 {
            get {
                return ResourceManager.GetString("FilterBase_SC5", resourceCulture);
            }
        }
        
        public static string FilterBase_TB {
            get {
                return ResourceManager.GetString("FilterBase_TB", resourceCulture);
            }
        }
        
        public static string FilterBase_UM {
            get {
                return ResourceManager.GetString("FilterBase_UM", resourceCulture);
            }
        }
        
        public static string FilterBlur_DHD {
            get {
                return ResourceManager.GetString("FilterBlur_DHD", resourceCulture);
            }
        }
        
        public static string FilterBlur_LG {
            get {
                return ResourceManager.GetString("FilterBlur_LG", resourceCulture);
            }
        }
        
        public static string FilterBlur_TB {
            get {
                return ResourceManager.GetString("FilterBlur_TB", resourceCulture);
            }
        }
        
        public static string FilterBlur_TB_DefaultName {
            get {
                return ResourceManager.GetString("FilterBlur_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FilterBlurBase_DHD {
            get {
                return ResourceManager.GetString("FilterBlurBase_DHD", resourceCulture);
            }
        }
        
        public static string FilterBlurBase_LG {
            get {
                return ResourceManager.GetString("FilterBlurBase_LG", resourceCulture);
            }
        }
        
        public static string FilterBlurBase_TB {
            get {
                return ResourceManager.GetString("FilterBlurBase_TB", resourceCulture);
            }
        }
        
        public static string FilterBlurBase_TB_DefaultName {
            get {
                return ResourceManager.GetString("FilterBlurBase_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FilterBrightContr_DHD {
            get {
                return ResourceManager.GetString("FilterBrightContr_DHD", resourceCulture);
            }
        }
        
        public static string FilterBrightContr_LG {
            get {
                return ResourceManager.GetString("FilterBrightContr_LG", resourceCulture);
            }
        }
        
        public static string FilterBrightContr_TB {
            get {
                return ResourceManager.GetString("FilterBrightContr_TB", resourceCulture);
            }
        }
        
        public static string FilterBrightContr_TB_DefaultName {
            get {
                return ResourceManager.GetString("FilterBrightContr_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FilterGamma_DHD {
            get {
                return ResourceManager.GetString("FilterGamma_DHD", resourceCulture);
            }
        }
        
        public static string FilterGamma_LG {
            get {
                return ResourceManager.GetString("FilterGamma_LG", resourceCulture);
            }
        }
        
        public static string FilterGamma_TB {
            get {
                return ResourceManager.GetString("FilterGamma_TB", resourceCulture);
            }
        }
        
        public static string FilterGamma_TB_DefaultName {
            get {
                return ResourceManager.GetString("FilterGamma_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FilterGaussianBlur_DHD {
            get {
                return ResourceManager.GetString("FilterGaussianBlur_DHD", resourceCulture);
            }
        }
        
        public static string FilterGaussianBlur_LG {
            get {
                return ResourceManager.GetString("FilterGaussianBlur_LG", resourceCulture);
            }
        }
        
        public static string FilterGaussianBlur_TB {
            get {
                return ResourceManager.GetString("FilterGaussianBlur_TB", resourceCulture);
            }
        }
        
        public static string FilterGaussianBlur_TB_DefaultName {
            get {
                return ResourceManager.GetString("FilterGaussianBlur_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FilterIntensity_DHD {
            get {
                return ResourceManager.GetString("FilterIntensity_DHD", resourceCulture);
            }
        }
        
        public static string FilterIntensity_LG {
            get {
                return ResourceManager.GetString("FilterIntensity_LG", resourceCulture);
            }
        }
        
        public static string FilterIntensity_TB {
            get {
                return ResourceManager.GetString("FilterIntensity_TB", resourceCulture);
            }
        }
        
        public static string FilterIntensity_TB_DefaultName {
            get {
                return ResourceManager.GetString("FilterIntensity_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FilterInvert_DHD {
            get {
                return ResourceManager.GetString("FilterInvert_DHD", resourceCulture);
            }
        }
        
        public static string FilterInvert_LG {
            get {
                return ResourceManager.GetString("FilterInvert_LG", resourceCulture);
            }
        }
        
        public static string FilterInvert_TB {
            get {
                return ResourceManager.GetString("FilterInvert_TB", resourceCulture);
            }
        }
        
        public static string FilterInvert_TB_DefaultName {
            get {
                return ResourceManager.GetString("FilterInvert_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FilterSaturation_DHD {
            get {
                return ResourceManager.GetString("FilterSaturation_DHD", resourceCulture);
            }
        }
        
        public static string FilterSaturation_LG {
            get {
                return ResourceManager.GetString("FilterSaturation_LG", resourceCulture);
            }
        }
        
        public static string FilterSaturation_TB {
            get {
                return ResourceManager.GetString("FilterSaturation_TB", resourceCulture);
            }
        }
        
        public static string FilterSaturation_TB_DefaultName {
            get {
                return ResourceManager.GetString("FilterSaturation_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FlipbookControl_TB {
            get {
                return ResourceManager.GetString("FlipbookControl_TB", resourceCulture);
            }
        }
        
        public static string FloatValue_DHD {
            get {
                return ResourceManager.GetString("FloatValue_DHD", resourceCulture);
            }
        }
        
        public static string FloatValue_SC {
            get {
                return ResourceManager.GetString("FloatValue_SC", resourceCulture);
            }
        }
        
        public static string FloatValue_TB {
            get {
                return ResourceManager.GetString("FloatValue_TB", resourceCulture);
            }
        }
        
        public static string FloatValue_TB_DefaultName {
            get {
                return ResourceManager.GetString("FloatValue_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FloatValue_UM {
            get {
                return ResourceManager.GetString("FloatValue_UM", resourceCulture);
            }
        }
        
        public static string FogBase_DHD {
            get {
                return ResourceManager.GetString("FogBase_DHD", resourceCulture);
            }
        }
        
        public static string FogBase_SC {
            get {
                return ResourceManager.GetString("FogBase_SC", resourceCulture);
            }
        }
        
        public static string FogBase_TB {
            get {
                return ResourceManager.GetString("FogBase_TB", resourceCulture);
            }
        }
        
        public static string FogBase_TB_DefaultName {
            get {
                return ResourceManager.GetString("FogBase_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string FogBase_UM {
            get {
                return ResourceManager.GetString("FogBase_UM", resourceCulture);
            }
        }
        
        public static string GenericArrayEase_DHD {
            get {
                return ResourceManager.GetString("GenericArrayEase_DHD", resourceCulture);
            }
        }
        
        public static string GenericArrayEase_SC {
            get {
                return ResourceManager.GetString("GenericArrayEase_SC", resourceCulture);
            }
        }
        
        public static string GenericArrayEase_TB {
            get {
                return ResourceManager.GetString("GenericArrayEase_TB", resourceCulture);
            }
        }
        
        public static string GenericArrayEase_TB_DefaultName {
            get {
                return ResourceManager.GetString("GenericArrayEase_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string GenericArrayEase_UM {
            get {
                return ResourceManager.GetString("GenericArrayEase_UM", resourceCulture);
            }
        }
        
        public static string GenericArrayEaseMorph_DHD {
            get {
                return ResourceManager.GetString("GenericArrayEaseMorph_DHD", resourceCulture);
            }
        }
        
        public static string GenericArrayEaseMorph_SC {
            get {
                return ResourceManager.GetString("GenericArrayEaseMorph_SC", resourceCulture);
            }
        }
        
        public static string GenericArrayEaseMorph_TB {
            get {
                return ResourceManager.GetString("GenericArrayEaseMorph_TB", resourceCulture);
            }
        }
        
        public static string GenericArrayEaseMorph_TB_DefaultName {
            get {
                return ResourceManager.GetString("GenericArrayEaseMorph_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string GenericArrayEaseMorph_UM {
            get {
                return ResourceManager.GetString("GenericArrayEaseMorph_UM", resourceCulture);
            }
        }
        
        public static string GenericArrayIndexer_DHD {
            get {
                return ResourceManager.GetString("GenericArrayIndexer_DHD", resourceCulture);
            }
        }
        
        public static string GenericArrayIndexer_Event_Changed {
            get {
                return ResourceManager.GetString("GenericArrayIndexer_Event_Changed", resourceCulture);
            }
        }
        
        public static string GenericArrayIndexer_SC {
            get {
                return ResourceManager.GetString("GenericArrayIndexer_SC", resourceCulture);
            }
        }
        
        public static string GenericArrayIndexer_TB {
            get {
                return ResourceManager.GetString("GenericArrayIndexer_TB", resourceCulture);
            }
        }
        
        public static string GenericArrayIndexer_TB_DefaultName {
            get {
                return ResourceManager.GetString("GenericArrayIndexer_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string GenericArrayIndexer_UM {
            get {
                return ResourceManager.GetString("GenericArrayIndexer_UM", resourceCulture);
            }
        }
        
        public static string GenericArrayMixer_DHD {
            get {
                return ResourceManager.GetString("GenericArrayMixer_DHD", resourceCulture);
            }
        }
        
        public static string GenericArrayMixer_SC {
            get {
                return ResourceManager.GetString("GenericArrayMixer_SC", resourceCulture);
            }
        }
        
        public static string GenericArrayMixer_TB {
            get {
                return ResourceManager.GetString("GenericArrayMixer_TB", resourceCulture);
            }
        }
        
        public static string GenericArrayMixer_TB_DefaultName {
            get {
                return ResourceManager.GetString("GenericArrayMixer_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string GenericArrayMixer_UM {
            get {
                return ResourceManager.GetString("GenericArrayMixer_UM", resourceCulture);
            }
        }
        
        public static string GenericArrayValue_DHD {
            get {
                return ResourceManager.GetString("GenericArrayValue_DHD", resourceCulture);
            }
        }
        
        public static string GenericArrayValue_SC {
            get {
                return ResourceManager.GetString("GenericArrayValue_SC", resourceCulture);
            }
        }
        
        public static string GenericArrayValue_SC2 {
            get {
                return ResourceManager.GetString("GenericArrayValue_SC2", resourceCulture);
            }
        }
        
        public static string GenericArrayValue_TB {
            get {
                return ResourceManager.GetString("GenericArrayValue_TB", resourceCulture);
            }
        }
        
        public static string GenericArrayValue_TB_DefaultName {
            get {
                return ResourceManager.GetString("GenericArrayValue_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string GenericArrayValue_UM {
            get {
                return ResourceManager.GetString("GenericArrayValue_UM", resourceCulture);
            }
        }
        
        public static string GeoAnimationRig_DHD {
            get {
                return ResourceManager.GetString("GeoAnimationRig_DHD", resourceCulture);
            }
        }
        
        public static string GeoAnimationRig_SC {
            get {
                return ResourceManager.GetString("GeoAnimationRig_SC", resourceCulture);
            }
        }
        
        public static string GeoAnimationRig_TB {
            get {
                return ResourceManager.GetString("GeoAnimationRig_TB", resourceCulture);
            }
        }
        
        public static string GeoAnimationRig_TB_DefaultName {
            get {
                return ResourceManager.GetString("GeoAnimationRig_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string GeoAnimationRig_UM {
            get {
                return ResourceManager.GetString("GeoAnimationRig_UM", resourceCulture);
            }
        }
        
        public static string GeometryImport_DHD {
            get {
                return ResourceManager.GetString("GeometryImport_DHD", resourceCulture);
            }
        }
        
        public static string GeometryImport_SC {
            get {
                return ResourceManager.GetString("GeometryImport_SC", resourceCulture);
            }
        }
        
        public static string GeometryImport_TB {
            get {
                return ResourceManager.GetString("GeometryImport_TB", resourceCulture);
            }
        }
        
        public static string GeometryImport_UM {
            get {
                return ResourceManager.GetString("GeometryImport_UM", resourceCulture);
            }
        }
        
        public static string GeometryImportLive_DHD {
            get {
                return ResourceManager.GetString("GeometryImportLive_DHD", resourceCulture);
            }
        }
        
        public static string GeometryImportLive_SC {
            get {
                return ResourceManager.GetString("GeometryImportLive_SC", resourceCulture);
            }
        }
        
        public static string GeometryImportLive_TB {
            get {
                return ResourceManager.GetString("GeometryImportLive_TB", resourceCulture);
            }
        }
        
        public static string GeometryImportLive_UM {
            get {
                return ResourceManager.GetString("GeometryImportLive_UM", resourceCulture);
            }
        }
        
        public static string GeoProvider_DHD {
            get {
                return ResourceManager.GetString("GeoProvider_DHD", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC {
            get {
                return ResourceManager.GetString("GeoProvider_SC", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC10 {
            get {
                return ResourceManager.GetString("GeoProvider_SC10", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC11 {
            get {
                return ResourceManager.GetString("GeoProvider_SC11", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC2 {
            get {
                return ResourceManager.GetString("GeoProvider_SC2", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC3 {
            get {
                return ResourceManager.GetString("GeoProvider_SC3", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC4 {
            get {
                return ResourceManager.GetString("GeoProvider_SC4", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC5 {
            get {
                return ResourceManager.GetString("GeoProvider_SC5", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC6 {
            get {
                return ResourceManager.GetString("GeoProvider_SC6", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC7 {
            get {
                return ResourceManager.GetString("GeoProvider_SC7", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC8 {
            get {
                return ResourceManager.GetString("GeoProvider_SC8", resourceCulture);
            }
        }
        
        public static string GeoProvider_SC9 {
            get {
                return ResourceManager.GetString("GeoProvider_SC9", resourceCulture);
            }
        }
        
        public static string GeoProvider_TB {
            get {
                return ResourceManager.GetString("GeoProvider_TB", resourceCulture);
            }
        }
        
        public static string GeoProvider_TB_DefaultName {
            get {
                return ResourceManager.GetString("GeoProvider_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string GeoProvider_UM {
            get {
                return ResourceManager.GetString("GeoProvider_UM", resourceCulture);
            }
        }
        
        public static string GeoProvider_UM10 {
            get {
                return ResourceManager.GetString("GeoProvider_UM10", resourceCulture);
            }
        }
        
        public static string GeoProvider_UM2 {
            get {
                return ResourceManager.GetString("GeoProvider_UM2", resourceCulture);
            }
        }
        
        public static string GeoProvider_UM3 {
            get {
                return ResourceManager.GetString("GeoProvider_UM3", resourceCulture);
            }
        }
        
        public static string GeoProvider_UM4 {
            get {
                return ResourceManager.GetString("GeoProvider_UM4", resourceCulture);
            }
        }
        
        public static string GeoProvider_UM5 {
            get {
                return ResourceManager.GetString("GeoProvider_UM5", resourceCulture);
            }
        }
        
        public static string GeoProvider_UM6 {
            get {
                return ResourceManager.GetString("GeoProvider_UM6", resourceCulture);
            }
        }
        
        public static string GeoProvider_UM7 {
            get {
                return ResourceManager.GetString("GeoProvider_UM7", resourceCulture);
            }
        }
        
        public static string GeoProvider_UM8 {
            get {
                return ResourceManager.GetString("GeoProvider_UM8", resourceCulture);
            }
        }
        
        public static string GeoProvider_UM9 {
            get {
                return ResourceManager.GetString("GeoProvider_UM9", resourceCulture);
            }
        }
        
        public static string GeoRenderer_DHD {
            get {
                return ResourceManager.GetString("GeoRenderer_DHD", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC {
            get {
                return ResourceManager.GetString("GeoRenderer_SC", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC10 {
            get {
                return ResourceManager.GetString("GeoRenderer_SC10", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC11 {
            get {
                return ResourceManager.GetString("GeoRenderer_SC11", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC2 {
            get {
                return ResourceManager.GetString("GeoRenderer_SC2", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC3 {
            get {
                return ResourceManager.GetString("GeoRenderer_SC3", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC4 {
            get {
                return ResourceManager.GetString("GeoRenderer_SC4", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC5 {
            get {
                return ResourceManager.GetString("GeoRenderer_SC5", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC6 {
            get {
                return ResourceManager.GetString("GeoRenderer_SC6", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC7 {
            get {
                return ResourceManager.GetString("GeoRenderer_SC7", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC8 {
            get {
                return ResourceManager.GetString("GeoRenderer_SC8", resourceCulture);
            }
        }
        
        public static string GeoRenderer_SC9 {
            get {
                return ResourceManager.GetString("GeoRenderer_SC9", resourceCulture);
            }
        }
        
        public static string GeoRenderer_TB {
            get {
                return ResourceManager.GetString("GeoRenderer_TB", resourceCulture);
            }
        }
        
        public static string GeoRenderer_TB_DefaultName {
            get {
                return ResourceManager.GetString("GeoRenderer_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string GeoRenderer_UM {
            get {
                return ResourceManager.GetString("GeoRenderer_UM", resourceCulture);
            }
        }
        
        public static string GeoRenderer_UM10 {
            get {
                return ResourceManager.GetString("GeoRenderer_UM10", resourceCulture);
            }
        }
        
        public static string GeoRenderer_UM2 {
            get {
                return ResourceManager.GetString("GeoRenderer_UM2", resourceCulture);
            }
        }
        
        public static string GeoRenderer_UM3 {
            get {
                return ResourceManager.GetString("GeoRenderer_UM3", resourceCulture);
            }
        }
        
        public static string GeoRenderer_UM4 {
            get {
                return ResourceManager.GetString("GeoRenderer_UM4", resourceCulture);
            }
        }
        
        public static string GeoRenderer_UM5 {
            get {
                return ResourceManager.GetString("GeoRenderer_UM5", resourceCulture);
            }
        }
        
        public static string GeoRenderer_UM6 {
            get {
                return ResourceManager.GetString("GeoRenderer_UM6", resourceCulture);
            }
        }
        
        public static string GeoRenderer_UM7 {
            get {
                return ResourceManager.GetString("GeoRenderer_UM7", resourceCulture);
            }
        }
        
        public static string GeoRenderer_UM8 {
            get {
                return ResourceManager.GetString("GeoRenderer_UM8", resourceCulture);
            }
        }
        
        public static string GeoRenderer_UM9 {
            get {
                return ResourceManager.GetString("GeoRenderer_UM9", resourceCulture);
            }
        }
        
        public static string GestureBase_TB {
            get {
                return ResourceManager.GetString("GestureBase_TB", resourceCulture);
            }
        }
        
        public static string GestureDualTouchTransformation_DHD {
            get {
                return ResourceManager.GetString("GestureDualTouchTransformation_DHD", resourceCulture);
            }
        }
        
        public static string GestureDualTouchTransformation_SC {
            get {
                return ResourceManager.GetString("GestureDualTouchTransformation_SC", resourceCulture);
            }
        }
        
        public static string GestureDualTouchTransformation_TB {
            get {
                return ResourceManager.GetString("GestureDualTouchTransformation_TB", resourceCulture);
            }
        }
        
        public static string GestureDualTouchTransformation_UM {
            get {
                return ResourceManager.GetString("GestureDualTouchTransformation_UM", resourceCulture);
            }
        }
        
        public static string GestureDualTouchTransformation_UM2 {
            get {
                return ResourceManager.GetString("GestureDualTouchTransformation_UM2", resourceCulture);
            }
        }
        
        public static string GestureExcluder_DHD {
            get {
                return ResourceManager.GetString("GestureExcluder_DHD", resourceCulture);
            }
        }
        
        public static string GestureExcluder_SC {
            get {
                return ResourceManager.GetString("GestureExcluder_SC", resourceCulture);
            }
        }
        
        public static string GestureExcluder_TB {
            get {
                return ResourceManager.GetString("GestureExcluder_TB", resourceCulture);
            }
        }
        
        public static string GestureExcluder_UM {
            get {
                return ResourceManager.GetString("GestureExcluder_UM", resourceCulture);
            }
        }
        
        public static string GestureExcluder_UM2 {
            get {
                return ResourceManager.GetString("GestureExcluder_UM2", resourceCulture);
            }
        }
        
        public static string GestureObjectBased_TB {
            get {
                return ResourceManager.GetString("GestureObjectBased_TB", resourceCulture);
            }
        }
        
        public static string GestureObjectTransformable_TB {
            get {
                return ResourceManager.GetString("GestureObjectTransformable_TB", resourceCulture);
            }
        }
        
        public static string GestureOnScreenPaint_DHD {
            get {
                return ResourceManager.GetString("GestureOnScreenPaint_DHD", resourceCulture);
            }
        }
        
        public static string GestureOnScreenPaint_SC {
            get {
                return ResourceManager.GetString("GestureOnScreenPaint_SC", resourceCulture);
            }
        }
        
        public static string GestureOnScreenPaint_TB {
            get {
                return ResourceManager.GetString("GestureOnScreenPaint_TB", resourceCulture);
            }
        }
        
        public static string GestureOnScreenPaint_UM {
            get {
                return ResourceManager.GetString("GestureOnScreenPaint_UM", resourceCulture);
            }
        }
        
        public static string GestureOnScreenPaint_UM2 {
            get {
                return ResourceManager.GetString("GestureOnScreenPaint_UM2", resourceCulture);
            }
        }
        
        public static string GesturePatternRecognition_DHD {
            get {
                return ResourceManager.GetString("GesturePatternRecognition_DHD", resourceCulture);
            }
        }
        
        public static string GesturePatternRecognition_SC {
            get {
                return ResourceManager.GetString("GesturePatternRecognition_SC", resourceCulture);
            }
        }
        
        public static string GesturePatternRecognition_TB {
            get {
                return ResourceManager.GetString("GesturePatternRecognition_TB", resourceCulture);
            }
        }
        
        public static string GesturePatternRecognition_UM {
            get {
                return ResourceManager.GetString("GesturePatternRecognition_UM", resourceCulture);
            }
        }
        
        public static string GesturePatternRecognition_UM2 {
            get {
                return ResourceManager.GetString("GesturePatternRecognition_UM2", resourceCulture);
            }
        }
        
        public static string GestureSingleTouchRotation_DHD {
            get {
                return ResourceManager.GetString("GestureSingleTouchRotation_DHD", resourceCulture);
            }
        }
        
        public static string GestureSingleTouchRotation_SC {
            get {
                return ResourceManager.GetString("GestureSingleTouchRotation_SC", resourceCulture);
            }
        }
        
        public static string GestureSingleTouchRotation_TB {
            get {
                return ResourceManager.GetString("GestureSingleTouchRotation_TB", resourceCulture);
            }
        }
        
        public static string GestureSingleTouchRotation_UM {
            get {
                return ResourceManager.GetString("GestureSingleTouchRotation_UM", resourceCulture);
            }
        }
        
        public static string GestureSingleTouchRotation_UM2 {
            get {
                return ResourceManager.GetString("GestureSingleTouchRotation_UM2", resourceCulture);
            }
        }
    }
}
