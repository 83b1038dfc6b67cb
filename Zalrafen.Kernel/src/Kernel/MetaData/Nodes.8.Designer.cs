namespace Zalrafen.Kernel.MetaData {
    public partial class Nodes {
        public static string TransformCropAbsolute_DHD {
            get {
              return ResourceManager.GetString("TransformCropAbsolute_DHD", resourceCulture);
            }
        }
        public static string TransformCropAbsolute_LG {
            get {
              return ResourceManager.GetString("TransformCropAbsolute_LG", resourceCulture);
            }
        }
        public static string TransformCropAbsolute_TB {
            get {
              return ResourceManager.GetString("TransformCropAbsolute_TB", resourceCulture);
            }
        }
        public static string TransformCropAbsolute_TB_DefaultName {
            get {
              return ResourceManager.GetString("TransformCropAbsolute_TB_DefaultName", resourceCulture);
            }
        }
        public static string TransformCropBase_DHD {
            get {
              return ResourceManager.GetString("TransformCropBase_DHD", resourceCulture);
            }
        }
        public static string TransformCropBase_LG {
            get {
              return ResourceManager.GetString("TransformCropBase_LG", resourceCulture);
            }
        }
        public static string TransformCropBase_TB {
            get {
              return ResourceManager.GetString("TransformCropBase_TB", resourceCulture);
            }
        }
        public static string TransformCropBase_TB_DefaultName {
            get {
              return ResourceManager.GetString("TransformCropBase_TB_DefaultName", resourceCulture);
            }
        }
        public static string TransformCropRelative_DHD {
            get {
              return ResourceManager.GetString("TransformCropRelative_DHD", resourceCulture);
            }
        }
        public static string TransformCropRelative_LG {
            get {
              return ResourceManager.GetString("TransformCropRelative_LG", resourceCulture);
            }
        }
        public static string TransformCropRelative_TB {
            get {
              return ResourceManager.GetString("TransformCropRelative_TB", resourceCulture);
            }
        }
        public static string TransformCropRelative_TB_DefaultName {
            get {
              return ResourceManager.GetString("TransformCropRelative_TB_DefaultName", resourceCulture);
            }
        }
        public static string TransformSetAlphaMask_DHD {
            get {
              return ResourceManager.GetString("TransformSetAlphaMask_DHD", resourceCulture);
            }
        }
        public static string TransformSetAlphaMask_LG {
            get {
              return ResourceManager.GetString("TransformSetAlphaMask_LG", resourceCulture);
            }
        }
        public static string TransformSetAlphaMask_TB {
            get {
              return ResourceManager.GetString("TransformSetAlphaMask_TB", resourceCulture);
            }
        }
        public static string TransformSetAlphaMask_TB_DefaultName {
            get {
              return ResourceManager.GetString("TransformSetAlphaMask_TB_DefaultName", resourceCulture);
            }
        }
        public static string TransformSizeAbsolute_DHD {
            get {
              return ResourceManager.GetString("TransformSizeAbsolute_DHD", resourceCulture);
            }
        }
        public static string TransformSizeAbsolute_LG {
            get {
              return ResourceManager.GetString("TransformSizeAbsolute_LG", resourceCulture);
            }
        }
        public static string TransformSizeAbsolute_TB {
            get {
              return ResourceManager.GetString("TransformSizeAbsolute_TB", resourceCulture);
            }
        }
        public static string TransformSizeAbsolute_TB_DefaultName {
            get {
              return ResourceManager.GetString("TransformSizeAbsolute_TB_DefaultName", resourceCulture);
            }
        }
        public static string TransformSizeBase_DHD {
            get {
              return ResourceManager.GetString("TransformSizeBase_DHD", resourceCulture);
            }
        }
        public static string TransformSizeBase_LG {
            get {
              return ResourceManager.GetString("TransformSizeBase_LG", resourceCulture);
            }
        }
        public static string TransformSizeBase_TB {
            get {
              return ResourceManager.GetString("TransformSizeBase_TB", resourceCulture);
            }
        }
        public static string TransformSizeBase_TB_DefaultName {
            get {
              return ResourceManager.GetString("TransformSizeBase_TB_DefaultName", resourceCulture);
            }
        }
        public static string TransformSizeRelative_DHD {
            get {
              return ResourceManager.GetString("TransformSizeRelative_DHD", resourceCulture);
            }
        }
        public static string TransformSizeRelative_LG {
            get {
              return ResourceManager.GetString("TransformSizeRelative_LG", resourceCulture);
            }
        }
        public static string TransformSizeRelative_TB {
            get {
              return ResourceManager.GetString("TransformSizeRelative_TB", resourceCulture);
            }
        }
        public static string TransformSizeRelative_TB_DefaultName {
            get {
              return ResourceManager.GetString("TransformSizeRelative_TB_DefaultName", resourceCulture);
            }
        }
        public static string V5Fog_DHD {
            get {
              return ResourceManager.GetString("V5Fog_DHD", resourceCulture);
            }
        }
        public static string V5Fog_SC {
            get {
              return ResourceManager.GetString("V5Fog_SC", resourceCulture);
            }
        }
        public static string V5Fog_TB {
            get {
              return ResourceManager.GetString("V5Fog_TB", resourceCulture);
            }
        }
        public static string V5Fog_TB_DefaultName {
            get {
              return ResourceManager.GetString("V5Fog_TB_DefaultName", resourceCulture);
            }
        }
        public static string V5Fog_UM {
            get {
              return ResourceManager.GetString("V5Fog_UM", resourceCulture);
            }
        }
        public static string ValueBuffer_DHD {
            get {
              return ResourceManager.GetString("ValueBuffer_DHD", resourceCulture);
            }
        }
        public static string ValueBuffer_SC {
            get {
              return ResourceManager.GetString("ValueBuffer_SC", resourceCulture);
            }
        }
        public static string ValueBuffer_TB {
            get {
              return ResourceManager.GetString("ValueBuffer_TB", resourceCulture);
            }
        }
        public static string ValueBuffer_TB_DefaultName {
            get {
              return ResourceManager.GetString("ValueBuffer_TB_DefaultName", resourceCulture);
            }
        }
        public static string ValueBuffer_UM {
            get {
              return ResourceManager.GetString("ValueBuffer_UM", resourceCulture);
            }
        }
        public static string ValueDispatcher_DHD {
            get {
              return ResourceManager.GetString("ValueDispatcher_DHD", resourceCulture);
            }
        }
        public static string ValueDispatcher_SC {
            get {
              return ResourceManager.GetString("ValueDispatcher_SC", resourceCulture);
            }
        }
        public static string ValueDispatcher_TB {
            get {
              return ResourceManager.GetString("ValueDispatcher_TB", resourceCulture);
            }
        }
        public static string ValueDispatcher_TB_DefaultName {
            get {
              return ResourceManager.GetString("ValueDispatcher_TB_DefaultName", resourceCulture);
            }
        }
        public static string ValueDispatcher_UM {
            get {
              return ResourceManager.GetString("ValueDispatcher_UM", resourceCulture);
            }
        }
        public static string ValueSwitcher_DHD {
            get {
              return ResourceManager.GetString("ValueSwitcher_DHD", resourceCulture);
            }
        }
        public static string ValueSwitcher_SC {
            get {
              return ResourceManager.GetString("ValueSwitcher_SC", resourceCulture);
            }
        }
        public static string ValueSwitcher_TB {
            get {
              return ResourceManager.GetString("ValueSwitcher_TB", resourceCulture);
            }
        }
        public static string ValueSwitcher_TB_DefaultName {
            get {
              return ResourceManager.GetString("ValueSwitcher_TB_DefaultName", resourceCulture);
            }
        }
        public static string ValueSwitcher_UM {
            get {
              return ResourceManager.GetString("ValueSwitcher_UM", resourceCulture);
            }
        }
        public static string VArrayProcessingBase_DHD {
            get {
              return ResourceManager.GetString("VArrayProcessingBase_DHD", resourceCulture);
            }
        }
        public static string VArrayProcessingBase_SC {
            get {
              return ResourceManager.GetString("VArrayProcessingBase_SC", resourceCulture);
            }
        }
        public static string VArrayProcessingBase_TB {
            get {
              return ResourceManager.GetString("VArrayProcessingBase_TB", resourceCulture);
            }
        }
        public static string VArrayProcessingBase_TB_DefaultName {
            get {
              return ResourceManager.GetString("VArrayProcessingBase_TB_DefaultName", resourceCulture);
            }
        }
        public static string VArrayProcessingBase_UM {
            get {
              return ResourceManager.GetString("VArrayProcessingBase_UM", resourceCulture);
            }
        }
        public static string VBezierSurface_DHD {
            get {
              return ResourceManager.GetString("VBezierSurface_DHD", resourceCulture);
            }
        }
        public static string VBezierSurface_LG {
            get {
              return ResourceManager.GetString("VBezierSurface_LG", resourceCulture);
            }
        }
        public static string VBezierSurface_TB {
            get {
              return ResourceManager.GetString("VBezierSurface_TB", resourceCulture);
            }
        }
        public static string VBezierSurface_TB_DefaultName {
            get {
              return ResourceManager.GetString("VBezierSurface_TB_DefaultName", resourceCulture);
            }
        }
        public static string VBoundingBox_DHD {
            get {
              return ResourceManager.GetString("VBoundingBox_DHD", resourceCulture);
            }
        }
        public static string VBoundingBox_SC {
            get {
              return ResourceManager.GetString("VBoundingBox_SC", resourceCulture);
            }
        }
        public static string VBoundingBox_TB {
            get {
              return ResourceManager.GetString("VBoundingBox_TB", resourceCulture);
            }
        }
        public static string VBoundingBox_TB_DefaultName {
            get {
              return ResourceManager.GetString("VBoundingBox_TB_DefaultName", resourceCulture);
            }
        }
        public static string VBoundingBox_UM {
            get {
              return ResourceManager.GetString("VBoundingBox_UM", resourceCulture);
            }
        }
        public static string VChart_DHD {
            get {
              return ResourceManager.GetString("VChart_DHD", resourceCulture);
            }
        }
        public static string VChart_SC {
            get {
              return ResourceManager.GetString("VChart_SC", resourceCulture);
            }
        }
        public static string VChart_TB {
            get {
              return ResourceManager.GetString("VChart_TB", resourceCulture);
            }
        }
        public static string VChart_TB_DefaultName {
            get {
              return ResourceManager.GetString("VChart_TB_DefaultName", resourceCulture);
            }
        }
        public static string VChart_UM {
            get {
              return ResourceManager.GetString("VChart_UM", resourceCulture);
            }
        }
        public static string VChartBase_DHD {
            get {
              return ResourceManager.GetString("VChartBase_DHD", resourceCulture);
            }
        }
        public static string VChartBase_SC {
            get {
              return ResourceManager.GetString("VChartBase_SC", resourceCulture);
            }
        }
        public static string VChartBase_TB {
            get {
              return ResourceManager.GetString("VChartBase_TB", resourceCulture);
            }
        }
        public static string VChartBase_TB_DefaultName {
            get {
              return ResourceManager.GetString("VChartBase_TB_DefaultName", resourceCulture);
            }
        }
        public static string VChartBase_UM {
            get {
              return ResourceManager.GetString("VChartBase_UM", resourceCulture);
            }
        }
        public static string VComponentContainer_DHD {
            get {
              return ResourceManager.GetString("VComponentContainer_DHD", resourceCulture);
            }
        }
        public static string VComponentContainer_SC {
            get {
              return ResourceManager.GetString("VComponentContainer_SC", resourceCulture);
            }
        }
        public static string VComponentContainer_TB {
            get {
              return ResourceManager.GetString("VComponentContainer_TB", resourceCulture);
            }
        }
        public static string VComponentContainer_UM {
            get {
              return ResourceManager.GetString("VComponentContainer_UM", resourceCulture);
            }
        }
        public static string VContainerInfo_DHD {
            get {
              return ResourceManager.GetString("VContainerInfo_DHD", resourceCulture);
            }
        }
        public static string VContainerInfo_SC {
            get {
              return ResourceManager.GetString("VContainerInfo_SC", resourceCulture);
            }
        }
        public static string VContainerInfo_TB {
            get {
              return ResourceManager.GetString("VContainerInfo_TB", resourceCulture);
            }
        }
        public static string VContainerInfo_UM {
            get {
              return ResourceManager.GetString("VContainerInfo_UM", resourceCulture);
            }
        }
        public static string VDoubleArrayAnalysis_DHD {
            get {
              return ResourceManager.GetString("VDoubleArrayAnalysis_DHD", resourceCulture);
            }
        }
        public static string VDoubleArrayAnalysis_SC {
            get {
              return ResourceManager.GetString("VDoubleArrayAnalysis_SC", resourceCulture);
            }
        }
        public static string VDoubleArrayAnalysis_TB {
            get {
              return ResourceManager.GetString("VDoubleArrayAnalysis_TB", resourceCulture);
            }
        }
        public static string VDoubleArrayAnalysis_TB_DefaultName {
            get {
              return ResourceManager.GetString("VDoubleArrayAnalysis_TB_DefaultName", resourceCulture);
            }
        }
        public static string VDoubleArrayAnalysis_UM {
            get {
              return ResourceManager.GetString("VDoubleArrayAnalysis_UM", resourceCulture);
            }
        }
        public static string VectorTransform_DHD {
            get {
              return ResourceManager.GetString("VectorTransform_DHD", resourceCulture);
            }
        }
        public static string VectorTransform_SC {
            get {
              return ResourceManager.GetString("VectorTransform_SC", resourceCulture);
            }
        }
        public static string VectorTransform_TB {
            get {
              return ResourceManager.GetString("VectorTransform_TB", resourceCulture);
            }
        }
        public static string VectorTransform_UM {
            get {
              return ResourceManager.GetString("VectorTransform_UM", resourceCulture);
            }
        }
        public static string VertexFog_DHD {
            get {
              return ResourceManager.GetString("VertexFog_DHD", resourceCulture);
            }
        }
        public static string VertexFog_LG {
            get {
              return ResourceManager.GetString("VertexFog_LG", resourceCulture);
            }
        }
        public static string VertexFog_TB {
            get {
              return ResourceManager.GetString("VertexFog_TB", resourceCulture);
            }
        }
        public static string VertexFog_TB_DefaultName {
            get {
              return ResourceManager.GetString("VertexFog_TB_DefaultName", resourceCulture);
            }
        }
        public static string VertexFog_UM {
            get {
              return ResourceManager.GetString("VertexFog_UM", resourceCulture);
            }
        }
        public static string VertexNoise_DHD {
            get {
              return ResourceManager.GetString("VertexNoise_DHD", resourceCulture);
            }
        }
        public static string VertexNoise_TB {
            get {
              return ResourceManager.GetString("VertexNoise_TB", resourceCulture);
            }
        }
        public static string VertexNoise_TB_DefaultName {
            get {
              return ResourceManager.GetString("VertexNoise_TB_DefaultName", resourceCulture);
            }
        }
        public static string VFloatArrayAnalysis_DHD {
            get {
              return ResourceManager.GetString("VFloatArrayAnalysis_DHD", resourceCulture);
            }
        }
        public static string VFloatArrayAnalysis_SC {
            get {
              return ResourceManager.GetString("VFloatArrayAnalysis_SC", resourceCulture);
            }
        }
        public static string VFloatArrayAnalysis_TB {
            get {
              return ResourceManager.GetString("VFloatArrayAnalysis_TB", resourceCulture);
            }
        }
        public static string VFloatArrayAnalysis_TB_DefaultName {
            get {
              return ResourceManager.GetString("VFloatArrayAnalysis_TB_DefaultName", resourceCulture);
            }
        }
        public static string VFloatArrayAnalysis_UM {
            get {
              return ResourceManager.GetString("VFloatArrayAnalysis_UM", resourceCulture);
            }
        }
        public static string VFloatArrayFill_DHD {
            get {
              return ResourceManager.GetString("VFloatArrayFill_DHD", resourceCulture);
            }
        }
        public static string VFloatArrayFill_SC {
            get {
              return ResourceManager.GetString("VFloatArrayFill_SC", resourceCulture);
            }
        }
        public static string VFloatArrayFill_TB {
            get {
              return ResourceManager.GetString("VFloatArrayFill_TB", resourceCulture);
            }
        }
        public static string VFloatArrayFill_TB_DefaultName {
            get {
              return ResourceManager.GetString("VFloatArrayFill_TB_DefaultName", resourceCulture);
            }
        }
        public static string VFloatArrayFill_UM {
            get {
              return ResourceManager.GetString("VFloatArrayFill_UM", resourceCulture);
            }
        }
        public static string VFloatArrayOffset_DHD {
            get {
              return ResourceManager.GetString("VFloatArrayOffset_DHD", resourceCulture);
            }
        }
        public static string VFloatArrayOffset_SC {
            get {
              return ResourceManager.GetString("VFloatArrayOffset_SC", resourceCulture);
            }
        }
        public static string VFloatArrayOffset_TB {
            get {
              return ResourceManager.GetString("VFloatArrayOffset_TB", resourceCulture);
            }
        }
        public static string VFloatArrayOffset_TB_DefaultName {
            get {
              return ResourceManager.GetString("VFloatArrayOffset_TB_DefaultName", resourceCulture);
            }
        }
        public static string VFloatArrayOffset_UM {
            get {
              return ResourceManager.GetString("VFloatArrayOffset_UM", resourceCulture);
            }
        }
        public static string VGradientRectangle_DHD {
            get {
              return ResourceManager.GetString("VGradientRectangle_DHD", resourceCulture);
            }
        }
        public static string VGradientRectangle_SC {
            get {
              return ResourceManager.GetString("VGradientRectangle_SC", resourceCulture);
            }
        }
        public static string VGradientRectangle_TB {
            get {
              return ResourceManager.GetString("VGradientRectangle_TB", resourceCulture);
            }
        }
        public static string VGradientRectangle_TB_DefaultName {
            get {
              return ResourceManager.GetString("VGradientRectangle_TB_DefaultName", resourceCulture);
            }
        }
        public static string VGradientRectangle_UM {
            get {
              return ResourceManager.GetString("VGradientRectangle_UM", resourceCulture);
            }
        }
        public static string VHitTest_DHD {
            get {
              return ResourceManager.GetString("VHitTest_DHD", resourceCulture);
            }
        }
        public static string VHitTest_LG {
            get {
              return ResourceManager.GetString("VHitTest_LG", resourceCulture);
            }
        }
        public static string VHitTest_TB {
            get {
              return ResourceManager.GetString("VHitTest_TB", resourceCulture);
            }
        }
        public static string VideoSourceSelector_DHD {
            get {
              return ResourceManager.GetString("VideoSourceSelector_DHD", resourceCulture);
            }
        }
        public static string VideoSourceSelector_SC {
            get {
              return ResourceManager.GetString("VideoSourceSelector_SC", resourceCulture);
            }
        }
        public static string VideoSourceSelector_TB {
            get {
              return ResourceManager.GetString("VideoSourceSelector_TB", resourceCulture);
            }
        }
        public static string VideoSourceSelector_UM {
            get {
              return ResourceManager.GetString("VideoSourceSelector_UM", resourceCulture);
            }
        }
        public static string VideoTexture_CM_AddLabel {
            get {
              return ResourceManager.GetString("VideoTexture_CM_AddLabel", resourceCulture);
            }
        }
        public static string VideoTexture_DHD {
            get {
              return ResourceManager.GetString("VideoTexture_DHD", resourceCulture);
            }
        }
        public static string VideoTexture_Name_LiveVideo {
            get {
              return ResourceManager.GetString("VideoTexture_Name_LiveVideo", resourceCulture);
            }
        }
        public static string VideoTexture_Name_None {
            get {
              return ResourceManager.GetString("VideoTexture_Name_None", resourceCulture);
            }
        }
        public static string VideoTexture_SC {
            get {
              return ResourceManager.GetString("VideoTexture_SC", resourceCulture);
            }
        }
        public static string VideoTexture_TB {
            get {
              return ResourceManager.GetString("VideoTexture_TB", resourceCulture);
            }
        }
        public static string VideoTexture_UM {
            get {
              return ResourceManager.GetString("VideoTexture_UM", resourceCulture);
            }
        }
        public static string ViewBase_LG {
            get {
              return ResourceManager.GetString("ViewBase_LG", resourceCulture);
            }
        }
        public static string ViewCamera_DHD {
            get {
              return ResourceManager.GetString("ViewCamera_DHD", resourceCulture);
            }
        }
        public static string ViewCamera_LG {
            get {
              return ResourceManager.GetString("ViewCamera_LG", resourceCulture);
            }
        }
        public static string ViewCamera_TB {
            get {
              return ResourceManager.GetString("ViewCamera_TB", resourceCulture);
            }
        }
        public static string ViewCamera_TB_DefaultName {
            get {
              return ResourceManager.GetString("ViewCamera_TB_DefaultName", resourceCulture);
            }
        }
        public static string ViewCamera_UM {
            get {
              return ResourceManager.GetString("ViewCamera_UM", resourceCulture);
            }
        }
        public static string ViewLookAt_DHD {
            get {
              return ResourceManager.GetString("ViewLookAt_DHD", resourceCulture);
            }
        }
        public static string ViewLookAt_LG {
            get {
              return ResourceManager.GetString("ViewLookAt_LG", resourceCulture);
            }
        }
        public static string ViewLookAt_TB {
            get {
              return ResourceManager.GetString("ViewLookAt_TB", resourceCulture);
            }
        }
        public static string ViewLookAt_TB_DefaultName {
            get {
              return ResourceManager.GetString("ViewLookAt_TB_DefaultName", resourceCulture);
            }
        }
        public static string ViewLookAt_UM {
            get {
              return ResourceManager.GetString("ViewLookAt_UM", resourceCulture);
            }
        }
        public static string ViewOrbit_DHD {
            get {
              return ResourceManager.GetString("ViewOrbit_DHD", resourceCulture);
            }
        }
        public static string ViewOrbit_LG {
            get {
              return ResourceManager.GetString("ViewOrbit_LG", resourceCulture);
            }
        }
        public static string ViewOrbit_TB {
            get {
              return ResourceManager.GetString("ViewOrbit_TB", resourceCulture);
            }
        }
        public static string ViewOrbit_TB_DefaultName {
            get {
              return ResourceManager.GetString("ViewOrbit_TB_DefaultName", resourceCulture);
            }
        }
        public static string ViewOrbit_UM {
            get {
              return ResourceManager.GetString("ViewOrbit_UM", resourceCulture);
            }
        }
        public static string VIntArrayAnalysis_DHD {
            get {
              return ResourceManager.GetString("VIntArrayAnalysis_DHD", resourceCulture);
            }
        }
        public static string VIntArrayAnalysis_SC {
            get {
              return ResourceManager.GetString("VIntArrayAnalysis_SC", resourceCulture);
            }
        }
        public static string VIntArrayAnalysis_TB {
            get {
              return ResourceManager.GetString("VIntArrayAnalysis_TB", resourceCulture);
            }
        }
        public static string VIntArrayAnalysis_TB_DefaultName {
            get {
              return ResourceManager.GetString("VIntArrayAnalysis_TB_DefaultName", resourceCulture);
            }
        }
        public static string VIntArrayAnalysis_UM {
            get {
              return ResourceManager.GetString("VIntArrayAnalysis_UM", resourceCulture);
            }
        }
        public static string VisualsIndexer_DHD {
            get {
              return ResourceManager.GetString("VisualsIndexer_DHD", resourceCulture);
            }
        }
        public static string VisualsIndexer_SC {
            get {
              return ResourceManager.GetString("VisualsIndexer_SC", resourceCulture);
            }
        }
        public static string VisualsIndexer_TB {
            get {
              return ResourceManager.GetString("VisualsIndexer_TB", resourceCulture);
            }
        }
        public static string VisualsIndexer_TB_DefaultName {
            get {
              return ResourceManager.GetString("VisualsIndexer_TB_DefaultName", resourceCulture);
            }
        }
        public static string VisualsIndexer_UM {
            get {
              return ResourceManager.GetString("VisualsIndexer_UM", resourceCulture);
            }
        }
        public static string VLineChart_DHD {
            get {
              return ResourceManager.GetString("VLineChart_DHD", resourceCulture);
            }
        }
        public static string VLineChart_SC {
            get {
              return ResourceManager.GetString("VLineChart_SC", resourceCulture);
            }
        }
        public static string VLineChart_TB {
            get {
              return ResourceManager.GetString("VLineChart_TB", resourceCulture);
            }
        }
        public static string VLineChart_TB_DefaultName {
            get {
              return ResourceManager.GetString("VLineChart_TB_DefaultName", resourceCulture);
            }
        }
        public static string VLineChart_UM {
            get {
              return ResourceManager.GetString("VLineChart_UM", resourceCulture);
            }
        }
        public static string VLinkableContainer_DHD {
            get {
              return ResourceManager.GetString("VLinkableContainer_DHD", resourceCulture);
            }
        }
        public static string VLinkableContainer_SC {
            get {
              return ResourceManager.GetString("VLinkableContainer_SC", resourceCulture);
            }
        }
        public static string VLinkableContainer_TB {
            get {
              return ResourceManager.GetString("VLinkableContainer_TB", resourceCulture);
            }
        }
        public static string VLinkableContainer_UM {
            get {
              return ResourceManager.GetString("VLinkableContainer_UM", resourceCulture);
            }
        }
        public static string VMesh_DHD {
            get {
              return ResourceManager.GetString("VMesh_DHD", resourceCulture);
            }
        }
        public static string VMesh_LG {
            get {
              return ResourceManager.GetString("VMesh_LG", resourceCulture);
            }
        }
        public static string VMesh_SC {
            get {
              return ResourceManager.GetString("VMesh_SC", resourceCulture);
            }
        }
        public static string VMesh_TB {
            get {
              return ResourceManager.GetString("VMesh_TB", resourceCulture);
            }
        }
        public static string VMesh_TB_DefaultName {
            get {
              return ResourceManager.GetString("VMesh_TB_DefaultName", resourceCulture);
            }
        }
        public static string VMesh_UM {
            get {
              return ResourceManager.GetString("VMesh_UM", resourceCulture);
            }
        }
        public static string VMetaDataImage_DHD {
            get {
              return ResourceManager.GetString("VMetaDataImage_DHD", resourceCulture);
            }
        }
        public static string VMetaDataImage_LG {
            get {
              return ResourceManager.GetString("VMetaDataImage_LG", resourceCulture);
            }
        }
        public static string VMetaDataImage_TB {
            get {
              return ResourceManager.GetString("VMetaDataImage_TB", resourceCulture);
            }
        }
        public static string VMetaDataImage_TB_DefaultName {
            get {
              return ResourceManager.GetString("VMetaDataImage_TB_DefaultName", resourceCulture);
            }
        }
        public static string VMidiBase_DHD {
            get {
              return ResourceManager.GetString("VMidiBase_DHD", resourceCulture);
            }
        }
        public static string VMidiBase_TB {
            get {
              return ResourceManager.GetString("VMidiBase_TB", resourceCulture);
            }
        }
        public static string VMidiBase_UM {
            get {
              return ResourceManager.GetString("VMidiBase_UM", resourceCulture);
            }
        }
        public static string VMidiIn_DHD {
            get {
              return ResourceManager.GetString("VMidiIn_DHD", resourceCulture);
            }
        }
        public static string VMidiIn_TB {
            get {
              return ResourceManager.GetString("VMidiIn_TB", resourceCulture);
            }
        }
        public static string VMidiIn_UM {
            get {
              return ResourceManager.GetString("VMidiIn_UM", resourceCulture);
            }
        }
        public static string VMidiInChannelAftertouch_DHD {
            get {
              return ResourceManager.GetString("VMidiInChannelAftertouch_DHD", resourceCulture);
            }
        }
        public static string VMidiInChannelAftertouch_TB {
            get {
              return ResourceManager.GetString("VMidiInChannelAftertouch_TB", resourceCulture);
            }
        }
        public static string VMidiInChannelAftertouch_TB_DefaultName {
            get {
              return ResourceManager.GetString("VMidiInChannelAftertouch_TB_DefaultName", resourceCulture);
            }
        }
        public static string VMidiInChannelAftertouch_UM {
            get {
              return ResourceManager.GetString("VMidiInChannelAftertouch_UM", resourceCulture);
            }
        }
        public static string VMidiInControlChange_DHD {
            get {
              return ResourceManager.GetString("VMidiInControlChange_DHD", resourceCulture);
            }
        }
        public static string VMidiInControlChange_TB {
            get {
              return ResourceManager.GetString("VMidiInControlChange_TB", resourceCulture);
            }
        }
        public static string VMidiInControlChange_TB_DefaultName {
            get {
              return ResourceManager.GetString("VMidiInControlChange_TB_DefaultName", resourceCulture);
            }
        }
        public static string VMidiInControlChange_UM {
            get {
              return ResourceManager.GetString("VMidiInControlChange_UM", resourceCulture);
            }
        }
        public static string VMidiInNote_DHD {
            get {
              return ResourceManager.GetString("VMidiInNote_DHD", resourceCulture);
            }
        }
        public static string VMidiInNote_Event_ChannelAfterTouch {
            get {
              return ResourceManager.GetString("VMidiInNote_Event_ChannelAfterTouch", resourceCulture);
            }
        }
        public static string VMidiInNote_Event_ControlChange {
            get {
              return ResourceManager.GetString("VMidiInNote_Event_ControlChange", resourceCulture);
            }
        }
        public static string VMidiInNote_Event_NoteOff {
            get {
              return ResourceManager.GetString("VMidiInNote_Event_NoteOff", resourceCulture);
            }
        }
        public static string VMidiInNote_Event_NoteOn {
            get {
              return ResourceManager.GetString("VMidiInNote_Event_NoteOn", resourceCulture);
            }
        }
        public static string VMidiInNote_Event_PolyAfterTouch {
            get {
              return ResourceManager.GetString("VMidiInNote_Event_PolyAfterTouch", resourceCulture);
            }
        }
        public static string VMidiInNote_Event_ProgramChange {
            get {
              return ResourceManager.GetString("VMidiInNote_Event_ProgramChange", resourceCulture);
            }
        }
        public static string VMidiInNote_TB {
            get {
              return ResourceManager.GetString("VMidiInNote_TB", resourceCulture);
            }
        }
        public static string VMidiInNote_TB_DefaultName {
            get {
              return ResourceManager.GetString("VMidiInNote_TB_DefaultName", resourceCulture);
            }
        }
        public static string VMidiInNote_UM {
            get {
              return ResourceManager.GetString("VMidiInNote_UM", resourceCulture);
            }
        }
        public static string VMidiInPolyphonicAftertouch_DHD {
            get {
              return ResourceManager.GetString("VMidiInPolyphonicAftertouch_DHD", resourceCulture);
            }
        }
        public static string VMidiInPolyphonicAftertouch_TB {
            get {
              return ResourceManager.GetString("VMidiInPolyphonicAftertouch_TB", resourceCulture);
            }
        }
        public static string VMidiInPolyphonicAftertouch_TB_DefaultName {
            get {
              return ResourceManager.GetString("VMidiInPolyphonicAftertouch_TB_DefaultName", resourceCulture);
            }
        }
        public static string VMidiInPolyphonicAftertouch_UM {
            get {
              return ResourceManager.GetString("VMidiInPolyphonicAftertouch_UM", resourceCulture);
            }
        }
        public static string VMidiInProgramChange_DHD {
            get {
              return ResourceManager.GetString("VMidiInProgramChange_DHD", resourceCulture);
            }
        }
        public static string VMidiInProgramChange_TB {
            get {
              return ResourceManager.GetString("VMidiInProgramChange_TB", resourceCulture);
            }
        }
        public static string VMidiInProgramChange_TB_DefaultName {
            get {
              return ResourceManager.GetString("VMidiInProgramChange_TB_DefaultName", resourceCulture);
            }
        }
        public static string VMidiInProgramChange_UM {
            get {
              return ResourceManager.GetString("VMidiInProgramChange_UM", resourceCulture);
            }
        }
        public static string VMidiInRaw_DHD {
            get {
              return ResourceManager.GetString("VMidiInRaw_DHD", resourceCulture);
            }
        }
    }
}
