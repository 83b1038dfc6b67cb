namespace Zalrafen.Kernel.MetaData {
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um Änderungen hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public partial class Nodes {
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Nodes() {
        }
        
        /// <summary>
        ///   Gibt die zwischen-gespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MetaData.Nodes", typeof(Nodes).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string _CAT_Animation {
            get {
                return ResourceManager.GetString("_CAT_Animation", resourceCulture);
            }
        }
        
        public static string _CAT_Color_Material {
            get {
                return ResourceManager.GetString("_CAT_Color_Material", resourceCulture);
            }
        }
        
        public static string _CAT_Data {
            get {
                return ResourceManager.GetString("_CAT_Data", resourceCulture);
            }
        }
        
        public static string _CAT_Geometry {
            get {
                return ResourceManager.GetString("_CAT_Geometry", resourceCulture);
            }
        }
        
        public static string _CAT_I_O {
            get {
                return ResourceManager.GetString("_CAT_I_O", resourceCulture);
            }
        }
        
        public static string _CAT_Interaction {
            get {
                return ResourceManager.GetString("_CAT_Interaction", resourceCulture);
            }
        }
        
        public static string _CAT_Layers {
            get {
                return ResourceManager.GetString("_CAT_Layers", resourceCulture);
            }
        }
        
        public static string _CAT_Light {
            get {
                return ResourceManager.GetString("_CAT_Light", resourceCulture);
            }
        }
        
        public static string _CAT_Logic {
            get {
                return ResourceManager.GetString("_CAT_Logic", resourceCulture);
            }
        }
        
        public static string _CAT_Render_Options {
            get {
                return ResourceManager.GetString("_CAT_Render Options", resourceCulture);
            }
        }
        
        public static string _CAT_Shader {
            get {
                return ResourceManager.GetString("_CAT_Shader", resourceCulture);
            }
        }
        
        public static string _CAT_Slides {
            get {
                return ResourceManager.GetString("_CAT_Slides", resourceCulture);
            }
        }
        
        public static string _CAT_Sound {
            get {
                return ResourceManager.GetString("_CAT_Sound", resourceCulture);
            }
        }
        
        public static string _CAT_Text {
            get {
                return ResourceManager.GetString("_CAT_Text", resourceCulture);
            }
        }
        
        public static string _CAT_Texture {
            get {
                return ResourceManager.GetString("_CAT_Texture", resourceCulture);
            }
        }
        
        public static string _CAT_VR_AR {
            get {
                return ResourceManager.GetString("_CAT_VR_AR", resourceCulture);
            }
        }
        
        public static string _CAT_World {
            get {
                return ResourceManager.GetString("_CAT_World", resourceCulture);
            }
        }
        
        public static string AdvImageToTexture_CM_Add {
            get {
                return ResourceManager.GetString("AdvImageToTexture_CM_Add", resourceCulture);
            }
        }
        
        public static string AdvImageToTexture_CM_Add_tooltip {
            get {
                return ResourceManager.GetString("AdvImageToTexture_CM_Add_tooltip", resourceCulture);
            }
        }
        
        public static string AdvImageToTexture_CM_Remove {
            get {
                return ResourceManager.GetString("AdvImageToTexture_CM_Remove", resourceCulture);
            }
        }
        
        public static string AdvImageToTexture_CM_Remove_tooltip {
            get {
                return ResourceManager.GetString("AdvImageToTexture_CM_Remove_tooltip", resourceCulture);
            }
        }
        
        public static string AdvImageToTexture_DHD {
            get {
                return ResourceManager.GetString("AdvImageToTexture_DHD", resourceCulture);
            }
        }
        
        public static string AdvImageToTexture_SC {
            get {
                return ResourceManager.GetString("AdvImageToTexture_SC", resourceCulture);
            }
        }
        
        public static string AdvImageToTexture_TB {
            get {
                return ResourceManager.GetString("AdvImageToTexture_TB", resourceCulture);
            }
        }
        
        public static string AdvImageToTexture_TB_DefaultName {
            get {
                return ResourceManager.GetString("AdvImageToTexture_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string AdvImageToTexture_UM {
            get {
                return ResourceManager.GetString("AdvImageToTexture_UM", resourceCulture);
            }
        }
        
        public static string AlphaBlending_DHD {
            get {
                return ResourceManager.GetString("AlphaBlending_DHD", resourceCulture);
            }
        }
        
        public static string AlphaBlending_LG {
            get {
                return ResourceManager.GetString("AlphaBlending_LG", resourceCulture);
            }
        }
        
        public static string AlphaBlending_SC {
            get {
                return ResourceManager.GetString("AlphaBlending_SC", resourceCulture);
            }
        }
        
        public static string AlphaBlending_TB {
            get {
                return ResourceManager.GetString("AlphaBlending_TB", resourceCulture);
            }
        }
        
        public static string AlphaBlending_UM {
            get {
                return ResourceManager.GetString("AlphaBlending_UM", resourceCulture);
            }
        }
        
        public static string AlphaFunction_DHD {
            get {
                return ResourceManager.GetString("AlphaFunction_DHD", resourceCulture);
            }
        }
        
        public static string AlphaFunction_LG {
            get {
                return ResourceManager.GetString("AlphaFunction_LG", resourceCulture);
            }
        }
        
        public static string AlphaFunction_SC {
            get {
                return ResourceManager.GetString("AlphaFunction_SC", resourceCulture);
            }
        }
        
        public static string AlphaFunction_TB {
            get {
                return ResourceManager.GetString("AlphaFunction_TB", resourceCulture);
            }
        }
        
        public static string AlphaFunction_UM {
            get {
                return ResourceManager.GetString("AlphaFunction_UM", resourceCulture);
            }
        }
        
        public static string Alternator_DHD {
            get {
                return ResourceManager.GetString("Alternator_DHD", resourceCulture);
            }
        }
        
        public static string Alternator_DHT {
            get {
                return ResourceManager.GetString("Alternator_DHT", resourceCulture);
            }
        }
        
        public static string Alternator_SC {
            get {
                return ResourceManager.GetString("Alternator_SC", resourceCulture);
            }
        }
        
        public static string Alternator_TB {
            get {
                return ResourceManager.GetString("Alternator_TB", resourceCulture);
            }
        }
        
        public static string Alternator_TB_DefaultName {
            get {
                return ResourceManager.GetString("Alternator_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string Alternator_UM {
            get {
                return ResourceManager.GetString("Alternator_UM", resourceCulture);
            }
        }
        
        public static string AnchorArrow_DHD {
            get {
                return ResourceManager.GetString("AnchorArrow_DHD", resourceCulture);
            }
        }
        
        public static string AnchorArrow_LG {
            get {
                return ResourceManager.GetString("AnchorArrow_LG", resourceCulture);
            }
        }
        
        public static string AnchorArrow_SC {
            get {
                return ResourceManager.GetString("AnchorArrow_SC", resourceCulture);
            }
        }
        
        public static string AnchorArrow_TB {
            get {
                return ResourceManager.GetString("AnchorArrow_TB", resourceCulture);
            }
        }
        
        public static string AnchorArrow_TB_DefaultName {
            get {
                return ResourceManager.GetString("AnchorArrow_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string AnchorArrow_UM {
            get {
                return ResourceManager.GetString("AnchorArrow_UM", resourceCulture);
            }
        }
        
        public static string Animation_DHD {
            get {
                return ResourceManager.GetString("Animation_DHD", resourceCulture);
            }
        }
        
        public static string Animation_SC {
            get {
                return ResourceManager.GetString("Animation_SC", resourceCulture);
            }
        }
        
        public static string Animation_TB {
            get {
                return ResourceManager.GetString("Animation_TB", resourceCulture);
            }
        }
        
        public static string Animation_TB_DefaultName {
            get {
                return ResourceManager.GetString("Animation_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string Animation_UM {
            get {
                return ResourceManager.GetString("Animation_UM", resourceCulture);
            }
        }
        
        public static string AnimationGroup_DHD {
            get {
                return ResourceManager.GetString("AnimationGroup_DHD", resourceCulture);
            }
        }
        
        public static string AnimationGroup_SC {
            get {
                return ResourceManager.GetString("AnimationGroup_SC", resourceCulture);
            }
        }
        
        public static string AnimationGroup_TB {
            get {
                return ResourceManager.GetString("AnimationGroup_TB", resourceCulture);
            }
        }
        
        public static string AnimationGroup_TB_DefaultName {
            get {
                return ResourceManager.GetString("AnimationGroup_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string AnimationGroup_UM {
            get {
                return ResourceManager.GetString("AnimationGroup_UM", resourceCulture);
            }
        }
        
        public static string AnimController_UM {
            get {
                return ResourceManager.GetString("AnimController_UM", resourceCulture);
            }
        }
        
        public static string Arrange_DHD {
            get {
                return ResourceManager.GetString("Arrange_DHD", resourceCulture);
            }
        }
        
        public static string Arrange_SC {
            get {
                return ResourceManager.GetString("Arrange_SC", resourceCulture);
            }
        }
        
        public static string Arrange_TB {
            get {
                return ResourceManager.GetString("Arrange_TB", resourceCulture);
            }
        }
        
        public static string Arrange_UM {
            get {
                return ResourceManager.GetString("Arrange_UM", resourceCulture);
            }
        }
        
        public static string AudioAnalysis_DHD {
            get {
                return ResourceManager.GetString("AudioAnalysis_DHD", resourceCulture);
            }
        }
        
        public static string AudioAnalysis_SC {
            get {
                return ResourceManager.GetString("AudioAnalysis_SC", resourceCulture);
            }
        }
        
        public static string AudioAnalysis_TB {
            get {
                return ResourceManager.GetString("AudioAnalysis_TB", resourceCulture);
            }
        }
        
        public static string AudioAnalysis_TB_DefaultName {
            get {
                return ResourceManager.GetString("AudioAnalysis_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string AudioAnalysis_UM {
            get {
                return ResourceManager.GetString("AudioAnalysis_UM", resourceCulture);
            }
        }
        
        public static string AudioPlayback_DHD {
            get {
                return ResourceManager.GetString("AudioPlayback_DHD", resourceCulture);
            }
        }
        
        public static string AudioPlayback_Event_Complete_Tooltip {
            get {
                return ResourceManager.GetString("AudioPlayback_Event_Complete_Tooltip", resourceCulture);
            }
        }
        
        public static string AudioPlayback_SC {
            get {
                return ResourceManager.GetString("AudioPlayback_SC", resourceCulture);
            }
        }
        
        public static string AudioPlayback_TB {
            get {
                return ResourceManager.GetString("AudioPlayback_TB", resourceCulture);
            }
        }
        
        public static string AudioPlayback_TB_DefaultName {
            get {
                return ResourceManager.GetString("AudioPlayback_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string AudioPlayback_UM {
            get {
                return ResourceManager.GetString("AudioPlayback_UM", resourceCulture);
            }
        }
        
        public static string AVITexture_DHD {
            get {
                return ResourceManager.GetString("AVITexture_DHD", resourceCulture);
            }
        }
        
        public static string AVITexture_LG {
            get {
                return ResourceManager.GetString("AVITexture_LG", resourceCulture);
            }
        }
        
        public static string AVITexture_SC {
            get {
                return ResourceManager.GetString("AVITexture_SC", resourceCulture);
            }
        }
        
        public static string AVITexture_TB {
            get {
                return ResourceManager.GetString("AVITexture_TB", resourceCulture);
            }
        }
        
        public static string AVITexture_TB_DefaultName {
            get {
                return ResourceManager.GetString("AVITexture_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string AVITexture_UM {
            get {
                return ResourceManager.GetString("AVITexture_UM", resourceCulture);
            }
        }
        
        public static string Axis_DHD {
            get {
                return ResourceManager.GetString("Axis_DHD", resourceCulture);
            }
        }
        
        public static string Axis_SC {
            get {
                return ResourceManager.GetString("Axis_SC", resourceCulture);
            }
        }
        
        public static string Axis_TB {
            get {
                return ResourceManager.GetString("Axis_TB", resourceCulture);
            }
        }
        
        public static string Axis_UM {
            get {
                return ResourceManager.GetString("Axis_UM", resourceCulture);
            }
        }
        
        public static string AxisFromPath_DHD {
            get {
                return ResourceManager.GetString("AxisFromPath_DHD", resourceCulture);
            }
        }
        
        public static string AxisFromPath_SC {
            get {
                return ResourceManager.GetString("AxisFromPath_SC", resourceCulture);
            }
        }
        
        public static string AxisFromPath_TB {
            get {
                return ResourceManager.GetString("AxisFromPath_TB", resourceCulture);
            }
        }
        
        public static string AxisFromPath_UM {
            get {
                return ResourceManager.GetString("AxisFromPath_UM", resourceCulture);
            }
        }
        
        public static string Background3DSimple_DHD {
            get {
                return ResourceManager.GetString("Background3DSimple_DHD", resourceCulture);
            }
        }
        
        public static string Background3DSimple_SC {
            get {
                return ResourceManager.GetString("Background3DSimple_SC", resourceCulture);
            }
        }
        
        public static string Background3DSimple_TB {
            get {
                return ResourceManager.GetString("Background3DSimple_TB", resourceCulture);
            }
        }
        
        public static string Background3DSimple_UM {
            get {
                return ResourceManager.GetString("Background3DSimple_UM", resourceCulture);
            }
        }
        
        public static string BaseLayer_Layout_M {
            get {
                return ResourceManager.GetString("BaseLayer_Layout_M", resourceCulture);
            }
        }
        
        public static string BaseValue_DHD {
            get {
                return ResourceManager.GetString("BaseValue_DHD", resourceCulture);
            }
        }
        
        public static string BaseValue_Event_Changed_Tooltip {
            get {
                return ResourceManager.GetString("BaseValue_Event_Changed_Tooltip", resourceCulture);
            }
        }
        
        public static string BaseValue_SC {
            get {
                return ResourceManager.GetString("BaseValue_SC", resourceCulture);
            }
        }
        
        public static string BaseValue_TB {
            get {
                return ResourceManager.GetString("BaseValue_TB", resourceCulture);
            }
        }
        
        public static string BaseValue_UM {
            get {
                return ResourceManager.GetString("BaseValue_UM", resourceCulture);
            }
        }
        
        public static string BillboardAxis_DHD {
            get {
                return ResourceManager.GetString("BillboardAxis_DHD", resourceCulture);
            }
        }
        
        public static string BillboardAxis_SC {
            get {
                return ResourceManager.GetString("BillboardAxis_SC", resourceCulture);
            }
        }
        
        public static string BillboardAxis_TB {
            get {
                return ResourceManager.GetString("BillboardAxis_TB", resourceCulture);
            }
        }
        
        public static string BillboardAxis_UM {
            get {
                return ResourceManager.GetString("BillboardAxis_UM", resourceCulture);
            }
        }
        
        public static string Blending_DHD {
            get {
                return ResourceManager.GetString("Blending_DHD", resourceCulture);
            }
        }
        
        public static string Blending_LG {
            get {
                return ResourceManager.GetString("Blending_LG", resourceCulture);
            }
        }
        
        public static string Blending_SC {
            get {
                return ResourceManager.GetString("Blending_SC", resourceCulture);
            }
        }
        
        public static string Blending_TB {
            get {
                return ResourceManager.GetString("Blending_TB", resourceCulture);
            }
        }
        
        public static string Blending_UM {
            get {
                return ResourceManager.GetString("Blending_UM", resourceCulture);
            }
        }
        
        public static string BlockText_Default_Text {
            get {
                return ResourceManager.GetString("BlockText_Default_Text", resourceCulture);
            }
        }
        
        public static string BlockText_DHD {
            get {
                return ResourceManager.GetString("BlockText_DHD", resourceCulture);
            }
        }
        
        public static string BlockText_SC {
            get {
                return ResourceManager.GetString("BlockText_SC", resourceCulture);
            }
        }
        
        public static string BlockText_TB {
            get {
                return ResourceManager.GetString("BlockText_TB", resourceCulture);
            }
        }
        
        public static string BlockText_UM {
            get {
                return ResourceManager.GetString("BlockText_UM", resourceCulture);
            }
        }
        
        public static string BlockTextEnriched_CM_AddLabel_Color {
            get {
                return ResourceManager.GetString("BlockTextEnriched_CM_AddLabel_Color", resourceCulture);
            }
        }
        
        public static string BlockTextEnriched_CM_AddLabel_Font {
            get {
                return ResourceManager.GetString("BlockTextEnriched_CM_AddLabel_Font", resourceCulture);
            }
        }
        
        public static string BlockTextEnriched_CM_AddLabel_Scaling {
            get {
                return ResourceManager.GetString("BlockTextEnriched_CM_AddLabel_Scaling", resourceCulture);
            }
        }
        
        public static string BlockTextEnriched_CM_AddLabel_StyleInputs {
            get {
                return ResourceManager.GetString("BlockTextEnriched_CM_AddLabel_StyleInputs", resourceCulture);
            }
        }
        
        public static string BlockTextEnriched_CM_AddLabel_YOffset {
            get {
                return ResourceManager.GetString("BlockTextEnriched_CM_AddLabel_YOffset", resourceCulture);
            }
        }
        
        public static string BlockTextEnriched_DHD {
            get {
                return ResourceManager.GetString("BlockTextEnriched_DHD", resourceCulture);
            }
        }
        
        public static string BlockTextEnriched_SC {
            get {
                return ResourceManager.GetString("BlockTextEnriched_SC", resourceCulture);
            }
        }
        
        public static string BlockTextEnriched_TB {
            get {
                return ResourceManager.GetString("BlockTextEnriched_TB", resourceCulture);
            }
        }
        
        public static string BlockTextEnriched_Tooltip {
            get {
                return ResourceManager.GetString("BlockTextEnriched_Tooltip", resourceCulture);
            }
        }
        
        public static string BlockTextEnriched_UM {
            get {
                return ResourceManager.GetString("BlockTextEnriched_UM", resourceCulture);
            }
        }
        
        public static string BlurTexture_DHD {
            get {
                return ResourceManager.GetString("BlurTexture_DHD", resourceCulture);
            }
        }
        
        public static string BlurTexture_LG {
            get {
                return ResourceManager.GetString("BlurTexture_LG", resourceCulture);
            }
        }
        
        public static string BlurTexture_SC {
            get {
                return ResourceManager.GetString("BlurTexture_SC", resourceCulture);
            }
        }
        
        public static string BlurTexture_TB {
            get {
                return ResourceManager.GetString("BlurTexture_TB", resourceCulture);
            }
        }
        
        public static string BlurTexture_UM {
            get {
                return ResourceManager.GetString("BlurTexture_UM", resourceCulture);
            }
        }
        
        public static string BookmarkJump_TB {
            get {
                return ResourceManager.GetString("BookmarkJump_TB", resourceCulture);
            }
        }
        
        public static string BoolValue_DHD {
            get {
                return ResourceManager.GetString("BoolValue_DHD", resourceCulture);
            }
        }
        
        public static string BoolValue_SC {
            get {
                return ResourceManager.GetString("BoolValue_SC", resourceCulture);
            }
        }
        
        public static string BoolValue_TB {
            get {
                return ResourceManager.GetString("BoolValue_TB", resourceCulture);
            }
        }
        
        public static string BoolValue_TB_DefaultName {
            get {
                return ResourceManager.GetString("BoolValue_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string BoolValue_UM {
            get {
                return ResourceManager.GetString("BoolValue_UM", resourceCulture);
            }
        }
        
        public static string Camera_DHD {
            get {
                return ResourceManager.GetString("Camera_DHD", resourceCulture);
            }
        }
        
        public static string Camera_SC {
            get {
                return ResourceManager.GetString("Camera_SC", resourceCulture);
            }
        }
        
        public static string Camera_SC2 {
            get {
                return ResourceManager.GetString("Camera_SC2", resourceCulture);
            }
        }
        
        public static string Camera_TB {
            get {
                return ResourceManager.GetString("Camera_TB", resourceCulture);
            }
        }
        
        public static string Camera_TB_DefaultName {
            get {
                return ResourceManager.GetString("Camera_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string Camera_UM {
            get {
                return ResourceManager.GetString("Camera_UM", resourceCulture);
            }
        }
        
        public static string CheapShiny_DHD {
            get {
                return ResourceManager.GetString("CheapShiny_DHD", resourceCulture);
            }
        }
        
        public static string CheapShiny_TB {
            get {
                return ResourceManager.GetString("CheapShiny_TB", resourceCulture);
            }
        }
        
        public static string CheapShiny_TB_DefaultName {
            get {
                return ResourceManager.GetString("CheapShiny_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ChromaKey_DHD {
            get {
                return ResourceManager.GetString("ChromaKey_DHD", resourceCulture);
            }
        }
        
        public static string ChromaKey_TB {
            get {
                return ResourceManager.GetString("ChromaKey_TB", resourceCulture);
            }
        }
        
        public static string ChromaKey_TB_DefaultName {
            get {
                return ResourceManager.GetString("ChromaKey_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ChromaKeyAdvanced_DHD {
            get {
                return ResourceManager.GetString("ChromaKeyAdvanced_DHD", resourceCulture);
            }
        }
        
        public static string ChromaKeyAdvanced_TB {
            get {
                return ResourceManager.GetString("ChromaKeyAdvanced_TB", resourceCulture);
            }
        }
        
        public static string ChromaKeyAdvanced_TB_DefaultName {
            get {
                return ResourceManager.GetString("ChromaKeyAdvanced_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string Clipping_DHD {
            get {
                return ResourceManager.GetString("Clipping_DHD", resourceCulture);
            }
        }
        
        public static string Clipping_SC {
            get {
                return ResourceManager.GetString("Clipping_SC", resourceCulture);
            }
        }
        
        public static string Clipping_TB {
            get {
                return ResourceManager.GetString("Clipping_TB", resourceCulture);
            }
        }
        
        public static string Clipping_TB_DefaultName {
            get {
                return ResourceManager.GetString("Clipping_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string Clipping_UM {
            get {
                return ResourceManager.GetString("Clipping_UM", resourceCulture);
            }
        }
        
        public static string ClipPlaneFilter_DHD {
            get {
                return ResourceManager.GetString("ClipPlaneFilter_DHD", resourceCulture);
            }
        }
        
        public static string ClipPlaneFilter_SC {
            get {
                return ResourceManager.GetString("ClipPlaneFilter_SC", resourceCulture);
            }
        }
        
        public static string ClipPlaneFilter_TB {
            get {
                return ResourceManager.GetString("ClipPlaneFilter_TB", resourceCulture);
            }
        }
        
        public static string ClipPlaneFilter_UM {
            get {
                return ResourceManager.GetString("ClipPlaneFilter_UM", resourceCulture);
            }
        }
        
        public static string ClipPlaneNode_DHD {
            get {
                return ResourceManager.GetString("ClipPlaneNode_DHD", resourceCulture);
            }
        }
        
        public static string ClipPlaneNode_SC {
            get {
                return ResourceManager.GetString("ClipPlaneNode_SC", resourceCulture);
            }
        }
        
        public static string ClipPlaneNode_TB {
            get {
                return ResourceManager.GetString("ClipPlaneNode_TB", resourceCulture);
            }
        }
        
        public static string ClipPlaneNode_UM {
            get {
                return ResourceManager.GetString("ClipPlaneNode_UM", resourceCulture);
            }
        }
        
        public static string ClusterEvent_DHD {
            get {
                return ResourceManager.GetString("ClusterEvent_DHD", resourceCulture);
            }
        }
        
        public static string ClusterEvent_Event_ClusterFinished {
            get {
                return ResourceManager.GetString("ClusterEvent_Event_ClusterFinished", resourceCulture);
            }
        }
        
        public static string ClusterEvent_Event_ClusterTimeout {
            get {
                return ResourceManager.GetString("ClusterEvent_Event_ClusterTimeout", resourceCulture);
            }
        }
        
        public static string ClusterEvent_SC {
            get {
                return ResourceManager.GetString("ClusterEvent_SC", resourceCulture);
            }
        }
        
        public static string ClusterEvent_TB {
            get {
                return ResourceManager.GetString("ClusterEvent_TB", resourceCulture);
            }
        }
        
        public static string ClusterEvent_TB_DefaultName {
            get {
                return ResourceManager.GetString("ClusterEvent_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ClusterEvent_UM {
            get {
                return ResourceManager.GetString("ClusterEvent_UM", resourceCulture);
            }
        }
        
        public static string ClusterValue_CM_AddLabel {
            get {
                return ResourceManager.GetString("ClusterValue_CM_AddLabel", resourceCulture);
            }
        }
        
        public static string ClusterValue_DHD {
            get {
                return ResourceManager.GetString("ClusterValue_DHD", resourceCulture);
            }
        }
        
        public static string ClusterValue_SC {
            get {
                return ResourceManager.GetString("ClusterValue_SC", resourceCulture);
            }
        }
        
        public static string ClusterValue_TB {
            get {
                return ResourceManager.GetString("ClusterValue_TB", resourceCulture);
            }
        }
        
        public static string ClusterValue_TB_DefaultName {
            get {
                return ResourceManager.GetString("ClusterValue_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ClusterValue_UM {
            get {
                return ResourceManager.GetString("ClusterValue_UM", resourceCulture);
            }
        }
        
        public static string ClusterValueBase_DHD {
            get {
                return ResourceManager.GetString("ClusterValueBase_DHD", resourceCulture);
            }
        }
        
        public static string ClusterValueBase_SC {
            get {
                return ResourceManager.GetString("ClusterValueBase_SC", resourceCulture);
            }
        }
        
        public static string ClusterValueBase_TB {
            get {
                return ResourceManager.GetString("ClusterValueBase_TB", resourceCulture);
            }
        }
        
        public static string ClusterValueBase_TB_DefaultName {
            get {
                return ResourceManager.GetString("ClusterValueBase_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ClusterValueBase_UM {
            get {
                return ResourceManager.GetString("ClusterValueBase_UM", resourceCulture);
            }
        }
        
        public static string Color2RGBA_DHD {
            get {
                return ResourceManager.GetString("Color2RGBA_DHD", resourceCulture);
            }
        }
        
        public static string Color2RGBA_SC {
            get {
                return ResourceManager.GetString("Color2RGBA_SC", resourceCulture);
            }
        }
        
        public static string Color2RGBA_TB {
            get {
                return ResourceManager.GetString("Color2RGBA_TB", resourceCulture);
            }
        }
        
        public static string Color2RGBA_UM {
            get {
                return ResourceManager.GetString("Color2RGBA_UM", resourceCulture);
            }
        }
        
        public static string ColorOperations_DHD {
            get {
                return ResourceManager.GetString("ColorOperations_DHD", resourceCulture);
            }
        }
        
        public static string ColorOperations_SC {
            get {
                return ResourceManager.GetString("ColorOperations_SC", resourceCulture);
            }
        }
        
        public static string ColorOperations_TB {
            get {
                return ResourceManager.GetString("ColorOperations_TB", resourceCulture);
            }
        }
        
        public static string ColorOperations_UM {
            get {
                return ResourceManager.GetString("ColorOperations_UM", resourceCulture);
            }
        }
        
        public static string ColorPicker_DHD {
            get {
                return ResourceManager.GetString("ColorPicker_DHD", resourceCulture);
            }
        }
        
        public static string ColorPicker_SC {
            get {
                return ResourceManager.GetString("ColorPicker_SC", resourceCulture);
            }
        }
        
        public static string ColorPicker_TB {
            get {
                return ResourceManager.GetString("ColorPicker_TB", resourceCulture);
            }
        }
        
        public static string ColorPicker_UM {
            get {
                return ResourceManager.GetString("ColorPicker_UM", resourceCulture);
            }
        }
        
        public static string ColorTransformer_DHD {
            get {
                return ResourceManager.GetString("ColorTransformer_DHD", resourceCulture);
            }
        }
        
        public static string ColorTransformer_SC {
            get {
                return ResourceManager.GetString("ColorTransformer_SC", resourceCulture);
            }
        }
        
        public static string ColorTransformer_TB {
            get {
                return ResourceManager.GetString("ColorTransformer_TB", resourceCulture);
            }
        }
        
        public static string ColorTransformer_UM {
            get {
                return ResourceManager.GetString("ColorTransformer_UM", resourceCulture);
            }
        }
        
        public static string ColorValueNode_DHD {
            get {
                return ResourceManager.GetString("ColorValueNode_DHD", resourceCulture);
            }
        }
        
        public static string ColorValueNode_SC {
            get {
                return ResourceManager.GetString("ColorValueNode_SC", resourceCulture);
            }
        }
        
        public static string ColorValueNode_TB {
            get {
                return ResourceManager.GetString("ColorValueNode_TB", resourceCulture);
            }
        }
        
        public static string ColorValueNode_TB_DefaultName {
            get {
                return ResourceManager.GetString("ColorValueNode_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ColorValueNode_UM {
            get {
                return ResourceManager.GetString("ColorValueNode_UM", resourceCulture);
            }
        }
        
        public static string CompositeVio_CM_AddLabel {
            get {
                return ResourceManager.GetString("CompositeVio_CM_AddLabel", resourceCulture);
            }
        }
        
        public static string CompositeVio_DHD {
            get {
                return ResourceManager.GetString("CompositeVio_DHD", resourceCulture);
            }
        }
        
        public static string CompositeVio_TB {
            get {
                return ResourceManager.GetString("CompositeVio_TB", resourceCulture);
            }
        }
        
        public static string CompositeVio_UM {
            get {
                return ResourceManager.GetString("CompositeVio_UM", resourceCulture);
            }
        }
        
        public static string Corona_DHD {
            get {
                return ResourceManager.GetString("Corona_DHD", resourceCulture);
            }
        }
        
        public static string Corona_LG {
            get {
                return ResourceManager.GetString("Corona_LG", resourceCulture);
            }
        }
        
        public static string Corona_TB {
            get {
                return ResourceManager.GetString("Corona_TB", resourceCulture);
            }
        }
        
        public static string Corona_TB_DefaultName {
            get {
                return ResourceManager.GetString("Corona_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string CubemapFilter_DHD {
            get {
                return ResourceManager.GetString("CubemapFilter_DHD", resourceCulture);
            }
        }
        
        public static string CubemapFilter_LG {
            get {
                return ResourceManager.GetString("CubemapFilter_LG", resourceCulture);
            }
        }
        
        public static string CubemapFilter_SC {
            get {
                return ResourceManager.GetString("CubemapFilter_SC", resourceCulture);
            }
        }
        
        public static string CubemapFilter_TB {
            get {
                return ResourceManager.GetString("CubemapFilter_TB", resourceCulture);
            }
        }
        
        public static string CubemapFilter_UM {
            get {
                return ResourceManager.GetString("CubemapFilter_UM", resourceCulture);
            }
        }
        
        public static string Damper_DHD {
            get {
                return ResourceManager.GetString("Damper_DHD", resourceCulture);
            }
        }
        
        public static string Damper_SC {
            get {
                return ResourceManager.GetString("Damper_SC", resourceCulture);
            }
        }
        
        public static string Damper_TB {
            get {
                return ResourceManager.GetString("Damper_TB", resourceCulture);
            }
        }
        
        public static string Damper_TB_DefaultName {
            get {
                return ResourceManager.GetString("Damper_TB_DefaultName", resourceCulture);
            }
        }
    }
}
