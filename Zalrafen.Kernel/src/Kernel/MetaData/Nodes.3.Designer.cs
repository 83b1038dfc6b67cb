namespace Zalrafen.Kernel.MetaData {
    public partial class Nodes {
        
        public static string GestureSingleTouchTranslation_DHD {
            get {
                return ResourceManager.GetString("GestureSingleTouchTranslation_DHD", resourceCulture);
            }
        }
        
        public static string GestureSingleTouchTranslation_SC {
            get {
                return ResourceManager.GetString("GestureSingleTouchTranslation_SC", resourceCulture);
            }
        }
        
        public static string GestureSingleTouchTranslation_TB {
            get {
                return ResourceManager.GetString("GestureSingleTouchTranslation_TB", resourceCulture);
            }
        }
        
        public static string GestureSingleTouchTranslation_UM {
            get {
                return ResourceManager.GetString("GestureSingleTouchTranslation_UM", resourceCulture);
            }
        }
        
        public static string GestureSingleTouchTranslation_UM2 {
            get {
                return ResourceManager.GetString("GestureSingleTouchTranslation_UM2", resourceCulture);
            }
        }
        
        public static string GestureTouchButton_DHD {
            get {
                return ResourceManager.GetString("GestureTouchButton_DHD", resourceCulture);
            }
        }
        
        public static string GestureTouchButton_SC {
            get {
                return ResourceManager.GetString("GestureTouchButton_SC", resourceCulture);
            }
        }
        
        public static string GestureTouchButton_TB {
            get {
                return ResourceManager.GetString("GestureTouchButton_TB", resourceCulture);
            }
        }
        
        public static string GestureTouchButton_UM {
            get {
                return ResourceManager.GetString("GestureTouchButton_UM", resourceCulture);
            }
        }
        
        public static string GestureTouchButton_UM2 {
            get {
                return ResourceManager.GetString("GestureTouchButton_UM2", resourceCulture);
            }
        }
        
        public static string GestureTouchGrab_DHD {
            get {
                return ResourceManager.GetString("GestureTouchGrab_DHD", resourceCulture);
            }
        }
        
        public static string GestureTouchGrab_SC {
            get {
                return ResourceManager.GetString("GestureTouchGrab_SC", resourceCulture);
            }
        }
        
        public static string GestureTouchGrab_TB {
            get {
                return ResourceManager.GetString("GestureTouchGrab_TB", resourceCulture);
            }
        }
        
        public static string GestureTouchGrab_UM {
            get {
                return ResourceManager.GetString("GestureTouchGrab_UM", resourceCulture);
            }
        }
        
        public static string GestureTouchGrab_UM2 {
            get {
                return ResourceManager.GetString("GestureTouchGrab_UM2", resourceCulture);
            }
        }
        
        public static string GestureTouchMarker_DHD {
            get {
                return ResourceManager.GetString("GestureTouchMarker_DHD", resourceCulture);
            }
        }
        
        public static string GestureTouchMarker_SC {
            get {
                return ResourceManager.GetString("GestureTouchMarker_SC", resourceCulture);
            }
        }
        
        public static string GestureTouchMarker_TB {
            get {
                return ResourceManager.GetString("GestureTouchMarker_TB", resourceCulture);
            }
        }
        
        public static string GestureTouchMarker_UM {
            get {
                return ResourceManager.GetString("GestureTouchMarker_UM", resourceCulture);
            }
        }
        
        public static string GestureTouchMarker_UM2 {
            get {
                return ResourceManager.GetString("GestureTouchMarker_UM2", resourceCulture);
            }
        }
        
        public static string GestureTouchTeleport_DHD {
            get {
                return ResourceManager.GetString("GestureTouchTeleport_DHD", resourceCulture);
            }
        }
        
        public static string GestureTouchTeleport_SC {
            get {
                return ResourceManager.GetString("GestureTouchTeleport_SC", resourceCulture);
            }
        }
        
        public static string GestureTouchTeleport_TB {
            get {
                return ResourceManager.GetString("GestureTouchTeleport_TB", resourceCulture);
            }
        }
        
        public static string GestureTouchTeleport_UM {
            get {
                return ResourceManager.GetString("GestureTouchTeleport_UM", resourceCulture);
            }
        }
        
        public static string GestureTouchTeleport_UM2 {
            get {
                return ResourceManager.GetString("GestureTouchTeleport_UM2", resourceCulture);
            }
        }
        
        public static string GestureTouchTeleport_UM3 {
            get {
                return ResourceManager.GetString("GestureTouchTeleport_UM3", resourceCulture);
            }
        }
        
        public static string GetWorld_DHD {
            get {
                return ResourceManager.GetString("GetWorld_DHD", resourceCulture);
            }
        }
        
        public static string GetWorld_SC {
            get {
                return ResourceManager.GetString("GetWorld_SC", resourceCulture);
            }
        }
        
        public static string GetWorld_TB {
            get {
                return ResourceManager.GetString("GetWorld_TB", resourceCulture);
            }
        }
        
        public static string GetWorld_UM {
            get {
                return ResourceManager.GetString("GetWorld_UM", resourceCulture);
            }
        }
        
        public static string GPIO_DigitalIn_DHD {
            get {
                return ResourceManager.GetString("GPIO_DigitalIn_DHD", resourceCulture);
            }
        }
        
        public static string GPIO_DigitalIn_TB {
            get {
                return ResourceManager.GetString("GPIO_DigitalIn_TB", resourceCulture);
            }
        }
        
        public static string GPIO_DigitalIn_UM {
            get {
                return ResourceManager.GetString("GPIO_DigitalIn_UM", resourceCulture);
            }
        }
        
        public static string GradientTexture_DHD {
            get {
                return ResourceManager.GetString("GradientTexture_DHD", resourceCulture);
            }
        }
        
        public static string GradientTexture_SC {
            get {
                return ResourceManager.GetString("GradientTexture_SC", resourceCulture);
            }
        }
        
        public static string GradientTexture_TB {
            get {
                return ResourceManager.GetString("GradientTexture_TB", resourceCulture);
            }
        }
        
        public static string GradientTexture_TB_DefaultName {
            get {
                return ResourceManager.GetString("GradientTexture_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string GradientTexture_UM {
            get {
                return ResourceManager.GetString("GradientTexture_UM", resourceCulture);
            }
        }
        
        public static string GroundFog_DHD {
            get {
                return ResourceManager.GetString("GroundFog_DHD", resourceCulture);
            }
        }
        
        public static string GroundFog_SC {
            get {
                return ResourceManager.GetString("GroundFog_SC", resourceCulture);
            }
        }
        
        public static string GroundFog_TB {
            get {
                return ResourceManager.GetString("GroundFog_TB", resourceCulture);
            }
        }
        
        public static string GroundFog_TB_DefaultName {
            get {
                return ResourceManager.GetString("GroundFog_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string GroundFog_UM {
            get {
                return ResourceManager.GetString("GroundFog_UM", resourceCulture);
            }
        }
        
        public static string Group_DHD {
            get {
                return ResourceManager.GetString("Group_DHD", resourceCulture);
            }
        }
        
        public static string Group_SC {
            get {
                return ResourceManager.GetString("Group_SC", resourceCulture);
            }
        }
        
        public static string Group_TB {
            get {
                return ResourceManager.GetString("Group_TB", resourceCulture);
            }
        }
        
        public static string Group_UM {
            get {
                return ResourceManager.GetString("Group_UM", resourceCulture);
            }
        }
        
        public static string Halftone_DHD {
            get {
                return ResourceManager.GetString("Halftone_DHD", resourceCulture);
            }
        }
        
        public static string Halftone_TB {
            get {
                return ResourceManager.GetString("Halftone_TB", resourceCulture);
            }
        }
        
        public static string Halftone_TB_DefaultName {
            get {
                return ResourceManager.GetString("Halftone_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string HatchTexture_DHD {
            get {
                return ResourceManager.GetString("HatchTexture_DHD", resourceCulture);
            }
        }
        
        public static string HatchTexture_LG {
            get {
                return ResourceManager.GetString("HatchTexture_LG", resourceCulture);
            }
        }
        
        public static string HatchTexture_SC {
            get {
                return ResourceManager.GetString("HatchTexture_SC", resourceCulture);
            }
        }
        
        public static string HatchTexture_TB {
            get {
                return ResourceManager.GetString("HatchTexture_TB", resourceCulture);
            }
        }
        
        public static string HatchTexture_TB_DefaultName {
            get {
                return ResourceManager.GetString("HatchTexture_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string HatchTexture_UM {
            get {
                return ResourceManager.GetString("HatchTexture_UM", resourceCulture);
            }
        }
        
        public static string HatchTexture_UM2 {
            get {
                return ResourceManager.GetString("HatchTexture_UM2", resourceCulture);
            }
        }
        
        public static string HLSLShader_DHD {
            get {
                return ResourceManager.GetString("HLSLShader_DHD", resourceCulture);
            }
        }
        
        public static string HLSLShader_SC {
            get {
                return ResourceManager.GetString("HLSLShader_SC", resourceCulture);
            }
        }
        
        public static string HLSLShader_TB {
            get {
                return ResourceManager.GetString("HLSLShader_TB", resourceCulture);
            }
        }
        
        public static string HLSLShader_UM {
            get {
                return ResourceManager.GetString("HLSLShader_UM", resourceCulture);
            }
        }
        
        public static string HSVA2Color_DHD {
            get {
                return ResourceManager.GetString("HSVA2Color_DHD", resourceCulture);
            }
        }
        
        public static string HSVA2Color_SC {
            get {
                return ResourceManager.GetString("HSVA2Color_SC", resourceCulture);
            }
        }
        
        public static string HSVA2Color_TB {
            get {
                return ResourceManager.GetString("HSVA2Color_TB", resourceCulture);
            }
        }
        
        public static string HSVA2Color_UM {
            get {
                return ResourceManager.GetString("HSVA2Color_UM", resourceCulture);
            }
        }
        
        public static string Html2Image_DHD {
            get {
                return ResourceManager.GetString("Html2Image_DHD", resourceCulture);
            }
        }
        
        public static string Html2Image_LG {
            get {
                return ResourceManager.GetString("Html2Image_LG", resourceCulture);
            }
        }
        
        public static string Html2Image_TB {
            get {
                return ResourceManager.GetString("Html2Image_TB", resourceCulture);
            }
        }
        
        public static string Html2Image_TB_DefaultName {
            get {
                return ResourceManager.GetString("Html2Image_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ImageLoader_DHD {
            get {
                return ResourceManager.GetString("ImageLoader_DHD", resourceCulture);
            }
        }
        
        public static string ImageLoader_LG {
            get {
                return ResourceManager.GetString("ImageLoader_LG", resourceCulture);
            }
        }
        
        public static string ImageLoader_SC {
            get {
                return ResourceManager.GetString("ImageLoader_SC", resourceCulture);
            }
        }
        
        public static string ImageLoader_TB {
            get {
                return ResourceManager.GetString("ImageLoader_TB", resourceCulture);
            }
        }
        
        public static string ImageLoader_TB_DefaultName {
            get {
                return ResourceManager.GetString("ImageLoader_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ImageLoader_UM {
            get {
                return ResourceManager.GetString("ImageLoader_UM", resourceCulture);
            }
        }
        
        public static string ImageResourceGenerator_Progress_loading_image_0 {
            get {
                return ResourceManager.GetString("ImageResourceGenerator_Progress_loading_image_0", resourceCulture);
            }
        }
        
        public static string ImageSequenceTexture_DHD {
            get {
                return ResourceManager.GetString("ImageSequenceTexture_DHD", resourceCulture);
            }
        }
        
        public static string ImageSequenceTexture_LG {
            get {
                return ResourceManager.GetString("ImageSequenceTexture_LG", resourceCulture);
            }
        }
        
        public static string ImageSequenceTexture_TB {
            get {
                return ResourceManager.GetString("ImageSequenceTexture_TB", resourceCulture);
            }
        }
        
        public static string ImageSequenceTexture_TB_DefaultName {
            get {
                return ResourceManager.GetString("ImageSequenceTexture_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ImageSequenceTexture_UM {
            get {
                return ResourceManager.GetString("ImageSequenceTexture_UM", resourceCulture);
            }
        }
        
        public static string ImageSimple_DHD {
            get {
                return ResourceManager.GetString("ImageSimple_DHD", resourceCulture);
            }
        }
        
        public static string ImageSimple_SC {
            get {
                return ResourceManager.GetString("ImageSimple_SC", resourceCulture);
            }
        }
        
        public static string ImageSimple_TB {
            get {
                return ResourceManager.GetString("ImageSimple_TB", resourceCulture);
            }
        }
        
        public static string ImageSimple_UM {
            get {
                return ResourceManager.GetString("ImageSimple_UM", resourceCulture);
            }
        }
        
        public static string ImagesToCubeTexture_DHD {
            get {
                return ResourceManager.GetString("ImagesToCubeTexture_DHD", resourceCulture);
            }
        }
        
        public static string ImagesToCubeTexture_LG {
            get {
                return ResourceManager.GetString("ImagesToCubeTexture_LG", resourceCulture);
            }
        }
        
        public static string ImagesToCubeTexture_TB {
            get {
                return ResourceManager.GetString("ImagesToCubeTexture_TB", resourceCulture);
            }
        }
        
        public static string ImagesToCubeTexture_TB_DefaultName {
            get {
                return ResourceManager.GetString("ImagesToCubeTexture_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string ImageToBumpMap_DHD {
            get {
                return ResourceManager.GetString("ImageToBumpMap_DHD", resourceCulture);
            }
        }
        
        public static string ImageToBumpMap_LG {
            get {
                return ResourceManager.GetString("ImageToBumpMap_LG", resourceCulture);
            }
        }
        
        public static string ImageToBumpMap_TB {
            get {
                return ResourceManager.GetString("ImageToBumpMap_TB", resourceCulture);
            }
        }
        
        public static string ImageToTexture_DHD {
            get {
                return ResourceManager.GetString("ImageToTexture_DHD", resourceCulture);
            }
        }
        
        public static string ImageToTexture_LG {
            get {
                return ResourceManager.GetString("ImageToTexture_LG", resourceCulture);
            }
        }
        
        public static string ImageToTexture_TB {
            get {
                return ResourceManager.GetString("ImageToTexture_TB", resourceCulture);
            }
        }
        
        public static string ImgProcFilterBase_DHD {
            get {
                return ResourceManager.GetString("ImgProcFilterBase_DHD", resourceCulture);
            }
        }
        
        public static string ImgProcFilterBase_LG {
            get {
                return ResourceManager.GetString("ImgProcFilterBase_LG", resourceCulture);
            }
        }
        
        public static string ImgProcFilterBase_TB {
            get {
                return ResourceManager.GetString("ImgProcFilterBase_TB", resourceCulture);
            }
        }
        
        public static string InputDxKeyboard_DHD {
            get {
                return ResourceManager.GetString("InputDxKeyboard_DHD", resourceCulture);
            }
        }
        
        public static string InputDxKeyboard_Event_Pressed {
            get {
                return ResourceManager.GetString("InputDxKeyboard_Event_Pressed", resourceCulture);
            }
        }
        
        public static string InputDxKeyboard_Event_Released {
            get {
                return ResourceManager.GetString("InputDxKeyboard_Event_Released", resourceCulture);
            }
        }
        
        public static string InputDxKeyboard_SC {
            get {
                return ResourceManager.GetString("InputDxKeyboard_SC", resourceCulture);
            }
        }
        
        public static string InputDxKeyboard_TB {
            get {
                return ResourceManager.GetString("InputDxKeyboard_TB", resourceCulture);
            }
        }
        
        public static string InputDxKeyboard_UM {
            get {
                return ResourceManager.GetString("InputDxKeyboard_UM", resourceCulture);
            }
        }
        
        public static string InputDxMouse_DHD {
            get {
                return ResourceManager.GetString("InputDxMouse_DHD", resourceCulture);
            }
        }
        
        public static string InputDxMouse_Event_Pressed_Tooltip {
            get {
                return ResourceManager.GetString("InputDxMouse_Event_Pressed_Tooltip", resourceCulture);
            }
        }
        
        public static string InputDxMouse_Event_Released_Tooltip {
            get {
                return ResourceManager.GetString("InputDxMouse_Event_Released_Tooltip", resourceCulture);
            }
        }
        
        public static string InputDxMouse_Event_WheelDown_Tooltip {
            get {
                return ResourceManager.GetString("InputDxMouse_Event_WheelDown_Tooltip", resourceCulture);
            }
        }
        
        public static string InputDxMouse_Event_WheelUp_Tooltip {
            get {
                return ResourceManager.GetString("InputDxMouse_Event_WheelUp_Tooltip", resourceCulture);
            }
        }
        
        public static string InputDxMouse_SC {
            get {
                return ResourceManager.GetString("InputDxMouse_SC", resourceCulture);
            }
        }
        
        public static string InputDxMouse_TB {
            get {
                return ResourceManager.GetString("InputDxMouse_TB", resourceCulture);
            }
        }
        
        public static string InputDxMouse_TB_DefaultName {
            get {
                return ResourceManager.GetString("InputDxMouse_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string InputDxMouse_UM {
            get {
                return ResourceManager.GetString("InputDxMouse_UM", resourceCulture);
            }
        }
        
        public static string InputJoystick_DHD {
            get {
                return ResourceManager.GetString("InputJoystick_DHD", resourceCulture);
            }
        }
        
        public static string InputJoystick_Event_Pressed {
            get {
                return ResourceManager.GetString("InputJoystick_Event_Pressed", resourceCulture);
            }
        }
        
        public static string InputJoystick_Event_Released {
            get {
                return ResourceManager.GetString("InputJoystick_Event_Released", resourceCulture);
            }
        }
        
        public static string InputJoystick_SC {
            get {
                return ResourceManager.GetString("InputJoystick_SC", resourceCulture);
            }
        }
        
        public static string InputJoystick_TB {
            get {
                return ResourceManager.GetString("InputJoystick_TB", resourceCulture);
            }
        }
        
        public static string InputJoystick_TB_DefaultName {
            get {
                return ResourceManager.GetString("InputJoystick_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string InputJoystick_UM {
            get {
                return ResourceManager.GetString("InputJoystick_UM", resourceCulture);
            }
        }
        
        public static string InputKeyboard_DHD {
            get {
                return ResourceManager.GetString("InputKeyboard_DHD", resourceCulture);
            }
        }
        
        public static string InputKeyboard_SC {
            get {
                return ResourceManager.GetString("InputKeyboard_SC", resourceCulture);
            }
        }
        
        public static string InputKeyboard_TB {
            get {
                return ResourceManager.GetString("InputKeyboard_TB", resourceCulture);
            }
        }
        
        public static string InputKeyboard_UM {
            get {
                return ResourceManager.GetString("InputKeyboard_UM", resourceCulture);
            }
        }
        
        public static string InputKeyboardBase_DHD {
            get {
                return ResourceManager.GetString("InputKeyboardBase_DHD", resourceCulture);
            }
        }
        
        public static string InputKeyboardBase_SC {
            get {
                return ResourceManager.GetString("InputKeyboardBase_SC", resourceCulture);
            }
        }
        
        public static string InputKeyboardBase_TB {
            get {
                return ResourceManager.GetString("InputKeyboardBase_TB", resourceCulture);
            }
        }
        
        public static string InputKeyboardBase_UM {
            get {
                return ResourceManager.GetString("InputKeyboardBase_UM", resourceCulture);
            }
        }
        
        public static string InputMouse_DHD {
            get {
                return ResourceManager.GetString("InputMouse_DHD", resourceCulture);
            }
        }
        
        public static string InputMouse_SC {
            get {
                return ResourceManager.GetString("InputMouse_SC", resourceCulture);
            }
        }
        
        public static string InputMouse_TB {
            get {
                return ResourceManager.GetString("InputMouse_TB", resourceCulture);
            }
        }
        
        public static string InputMouse_UM {
            get {
                return ResourceManager.GetString("InputMouse_UM", resourceCulture);
            }
        }
        
        public static string InputWinMouse_DHD {
            get {
                return ResourceManager.GetString("InputWinMouse_DHD", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_EnterOutput {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_EnterOutput", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_EnterWin {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_EnterWin", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_Hover {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_Hover", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_LeaveOutput {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_LeaveOutput", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_LeaveWin {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_LeaveWin", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_PressedL {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_PressedL", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_PressedM {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_PressedM", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_PressedR {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_PressedR", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_PressedX1 {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_PressedX1", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_PressedX2 {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_PressedX2", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_ReleasedL {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_ReleasedL", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_ReleasedM {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_ReleasedM", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_ReleasedR {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_ReleasedR", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_ReleasedX1 {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_ReleasedX1", resourceCulture);
            }
        }
        
        public static string InputWinMouse_Event_ReleasedX2 {
            get {
                return ResourceManager.GetString("InputWinMouse_Event_ReleasedX2", resourceCulture);
            }
        }
        
        public static string InputWinMouse_SC {
            get {
                return ResourceManager.GetString("InputWinMouse_SC", resourceCulture);
            }
        }
        
        public static string InputWinMouse_TB {
            get {
                return ResourceManager.GetString("InputWinMouse_TB", resourceCulture);
            }
        }
        
        public static string InputWinMouse_TB_DefaultName {
            get {
                return ResourceManager.GetString("InputWinMouse_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string InputWinMouse_UM {
            get {
                return ResourceManager.GetString("InputWinMouse_UM", resourceCulture);
            }
        }
        
        public static string InteractionRect_DHD {
            get {
                return ResourceManager.GetString("InteractionRect_DHD", resourceCulture);
            }
        }
        
        public static string InteractionRect_TB {
            get {
                return ResourceManager.GetString("InteractionRect_TB", resourceCulture);
            }
        }
        
        public static string InteractionRect_UM {
            get {
                return ResourceManager.GetString("InteractionRect_UM", resourceCulture);
            }
        }
        
        public static string InteractiveWebBrowser_CM_AddLabel {
            get {
                return ResourceManager.GetString("InteractiveWebBrowser_CM_AddLabel", resourceCulture);
            }
        }
        
        public static string InteractiveWebBrowser_DHD {
            get {
                return ResourceManager.GetString("InteractiveWebBrowser_DHD", resourceCulture);
            }
        }
        
        public static string InteractiveWebBrowser_SC {
            get {
                return ResourceManager.GetString("InteractiveWebBrowser_SC", resourceCulture);
            }
        }
        
        public static string InteractiveWebBrowser_TB {
            get {
                return ResourceManager.GetString("InteractiveWebBrowser_TB", resourceCulture);
            }
        }
        
        public static string InteractiveWebBrowser_UM {
            get {
                return ResourceManager.GetString("InteractiveWebBrowser_UM", resourceCulture);
            }
        }
        
        public static string InterpolatorBase_DHD {
            get {
                return ResourceManager.GetString("InterpolatorBase_DHD", resourceCulture);
            }
        }
        
        public static string InterpolatorBase_Event_Reached_Tooltip {
            get {
                return ResourceManager.GetString("InterpolatorBase_Event_Reached_Tooltip", resourceCulture);
            }
        }
        
        public static string InterpolatorBase_TB {
            get {
                return ResourceManager.GetString("InterpolatorBase_TB", resourceCulture);
            }
        }
        
        public static string InterpolatorBase_TB_DefaultName {
            get {
                return ResourceManager.GetString("InterpolatorBase_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string InterpolatorBase_UM {
            get {
                return ResourceManager.GetString("InterpolatorBase_UM", resourceCulture);
            }
        }
        
        public static string IntValue_DHD {
            get {
                return ResourceManager.GetString("IntValue_DHD", resourceCulture);
            }
        }
        
        public static string IntValue_SC {
            get {
                return ResourceManager.GetString("IntValue_SC", resourceCulture);
            }
        }
        
        public static string IntValue_TB {
            get {
                return ResourceManager.GetString("IntValue_TB", resourceCulture);
            }
        }
        
        public static string IntValue_TB_DefaultName {
            get {
                return ResourceManager.GetString("IntValue_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string IntValue_UM {
            get {
                return ResourceManager.GetString("IntValue_UM", resourceCulture);
            }
        }
        
        public static string InvertLogic_DHD {
            get {
                return ResourceManager.GetString("InvertLogic_DHD", resourceCulture);
            }
        }
        
        public static string InvertLogic_SC {
            get {
                return ResourceManager.GetString("InvertLogic_SC", resourceCulture);
            }
        }
        
        public static string InvertLogic_TB {
            get {
                return ResourceManager.GetString("InvertLogic_TB", resourceCulture);
            }
        }
        
        public static string InvertLogic_UM {
            get {
                return ResourceManager.GetString("InvertLogic_UM", resourceCulture);
            }
        }
        
        public static string JsonParser_DHD {
            get {
                return ResourceManager.GetString("JsonParser_DHD", resourceCulture);
            }
        }
        
        public static string JsonParser_SC {
            get {
                return ResourceManager.GetString("JsonParser_SC", resourceCulture);
            }
        }
        
        public static string JsonParser_TB {
            get {
                return ResourceManager.GetString("JsonParser_TB", resourceCulture);
            }
        }
        
        public static string JsonParser_TB_DefaultName {
            get {
                return ResourceManager.GetString("JsonParser_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string JsonParser_UM {
            get {
                return ResourceManager.GetString("JsonParser_UM", resourceCulture);
            }
        }
        
        public static string KeyMode_LG {
            get {
                return ResourceManager.GetString("KeyMode_LG", resourceCulture);
            }
        }
        
        public static string KeyMode_TB {
            get {
                return ResourceManager.GetString("KeyMode_TB", resourceCulture);
            }
        }
        
        public static string KeyMode_UM {
            get {
                return ResourceManager.GetString("KeyMode_UM", resourceCulture);
            }
        }
        
        public static string Layer3D_DHD {
            get {
                return ResourceManager.GetString("Layer3D_DHD", resourceCulture);
            }
        }
        
        public static string Layer3D_SC {
            get {
                return ResourceManager.GetString("Layer3D_SC", resourceCulture);
            }
        }
        
        public static string Layer3D_TB {
            get {
                return ResourceManager.GetString("Layer3D_TB", resourceCulture);
            }
        }
        
        public static string Layer3D_TB_DefaultName {
            get {
                return ResourceManager.GetString("Layer3D_TB_DefaultName", resourceCulture);
            }
        }
        
        public static string Layer3D_UM {
            get {
                return ResourceManager.GetString("Layer3D_UM", resourceCulture);
            }
        }
        
        public static string Layer3DRef_DHD {
            get {
                return ResourceManager.GetString("Layer3DRef_DHD", resourceCulture);
            }
        }
        
        public static string Layer3DRef_SC {
            get {
                return ResourceManager.GetString("Layer3DRef_SC", resourceCulture);
            }
        }
        
        public static string Layer3DRef_TB {
            get {
                return ResourceManager.GetString("Layer3DRef_TB", resourceCulture);
            }
        }
        
        public static string Layer3DRef_UM {
            get {
                return ResourceManager.GetString("Layer3DRef_UM", resourceCulture);
            }
        }
        
        public static string Layer3DRoot_DHD {
            get {
                return ResourceManager.GetString("Layer3DRoot_DHD", resourceCulture);
            }
        }
        
        public static string Layer3DRoot_SC {
            get {
                return ResourceManager.GetString("Layer3DRoot_SC", resourceCulture);
            }
        }
        
        public static string Layer3DRoot_SC2 {
            get {
                return ResourceManager.GetString("Layer3DRoot_SC2", resourceCulture);
            }
        }
        
        public static string Layer3DRoot_SC3 {
            get {
                return ResourceManager.GetString("Layer3DRoot_SC3", resourceCulture);
            }
        }
        
        public static string Layer3DRoot_TB {
            get {
                return ResourceManager.GetString("Layer3DRoot_TB", resourceCulture);
            }
        }
        
        public static string Layer3DRoot_UM {
            get {
                return ResourceManager.GetString("Layer3DRoot_UM", resourceCulture);
            }
        }
        
        public static string LayerGroup_DHD {
            get {
                return ResourceManager.GetString("LayerGroup_DHD", resourceCulture);
            }
        }
        
        public static string LayerGroup_SC {
            get {
                return ResourceManager.GetString("LayerGroup_SC", resourceCulture);
            }
        }
        
        public static string LayerGroup_TB {
            get {
                return ResourceManager.GetString("LayerGroup_TB", resourceCulture);
            }
        }
        
        public static string LayerGroup_UM {
            get {
                return ResourceManager.GetString("LayerGroup_UM", resourceCulture);
            }
        }
        
        public static string LayerPaint_TB {
            get {
                return ResourceManager.GetString("LayerPaint_TB", resourceCulture);
            }
        }
        
        public static string LayerPhotoshopImport_DHD {
            get {
                return ResourceManager.GetString("LayerPhotoshopImport_DHD", resourceCulture);
            }
        }
        
        public static string LayerPhotoshopImport_SC {
            get {
                return ResourceManager.GetString("LayerPhotoshopImport_SC", resourceCulture);
            }
        }
        
        public static string LayerPhotoshopImport_TB {
            get {
                return ResourceManager.GetString("LayerPhotoshopImport_TB", resourceCulture);
            }
        }
        
        public static string LayerPhotoshopImport_UM {
            get {
                return ResourceManager.GetString("LayerPhotoshopImport_UM", resourceCulture);
            }
        }
        
        public static string LayerRefFilter_DHD {
            get {
                return ResourceManager.GetString("LayerRefFilter_DHD", resourceCulture);
            }
        }
        
        public static string LayerRefFilter_LG {
            get {
                return ResourceManager.GetString("LayerRefFilter_LG", resourceCulture);
            }
        }
        
        public static string LayerRefFilter_SC {
            get {
                return ResourceManager.GetString("LayerRefFilter_SC", resourceCulture);
            }
        }
        
        public static string LayerRefFilter_TB {
            get {
                return ResourceManager.GetString("LayerRefFilter_TB", resourceCulture);
            }
        }
        
        public static string LayerRefFilter_UM {
            get {
                return ResourceManager.GetString("LayerRefFilter_UM", resourceCulture);
            }
        }
        
        public static string LayerSwitch_DHD {
            get {
                return ResourceManager.GetString("LayerSwitch_DHD", resourceCulture);
            }
        }
        
        public static string LayerSwitch_SC {
            get {
                return ResourceManager.GetString("LayerSwitch_SC", resourceCulture);
            }
        }
    }
}
