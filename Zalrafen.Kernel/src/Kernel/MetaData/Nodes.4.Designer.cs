namespace Zalrafen.Kernel.MetaData {
	public partial class Nodes {
		
		public static string LayerSwitch_TB {
			get {
				return ResourceManager.GetString("LayerSwitch_TB", resourceCulture);
			}
		}
		
		public static string LayerSwitch_UM {
			get {
				return ResourceManager.GetString("LayerSwitch_UM", resourceCulture);
			}
		}

		public static string Layout_DHD {
			get {
				return ResourceManager.GetString("Layout_DHD", resourceCulture);
			}
		}

		public static string Layout_SC {
			get {
				return ResourceManager.GetString("Layout_SC", resourceCulture);
			}
		}
		
		public static string Layout_TB {
			get {
				return ResourceManager.GetString("Layout_TB", resourceCulture);
			}
		}
		
		public static string Layout_TB_DefaultName {
			get {
				return ResourceManager.GetString("Layout_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string Layout_UM {
			get {
				return ResourceManager.GetString("Layout_UM", resourceCulture);
			}
		}

		public static string LightGroup_DHD {
			get {
				return ResourceManager.GetString("LightGroup_DHD", resourceCulture);
			}
		}

		public static string LightGroup_SC {
			get {
				return ResourceManager.GetString("LightGroup_SC", resourceCulture);
			}
		}
		
		public static string LightGroup_TB {
			get {
				return ResourceManager.GetString("LightGroup_TB", resourceCulture);
			}
		}
		
		public static string LightGroup_UM {
			get {
				return ResourceManager.GetString("LightGroup_UM", resourceCulture);
			}
		}

		public static string LightsBase_SC {
			get {
				return ResourceManager.GetString("LightsBase_SC", resourceCulture);
			}
		}

		public static string Linear_DHD {
			get {
				return ResourceManager.GetString("Linear_DHD", resourceCulture);
			}
		}

		public static string Linear_SC {
			get {
				return ResourceManager.GetString("Linear_SC", resourceCulture);
			}
		}
		
		public static string Linear_TB {
			get {
				return ResourceManager.GetString("Linear_TB", resourceCulture);
			}
		}
		
		public static string Linear_TB_DefaultName {
			get {
				return ResourceManager.GetString("Linear_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string Linear_UM {
			get {
				return ResourceManager.GetString("Linear_UM", resourceCulture);
			}
		}

		public static string LocalScene_DHD {
			get {
				return ResourceManager.GetString("LocalScene_DHD", resourceCulture);
			}
		}

		public static string LocalScene_SC {
			get {
				return ResourceManager.GetString("LocalScene_SC", resourceCulture);
			}
		}
		
		public static string LocalScene_TB {
			get {
				return ResourceManager.GetString("LocalScene_TB", resourceCulture);
			}
		}
		
		public static string LocalScene_TB_DefaultName {
			get {
				return ResourceManager.GetString("LocalScene_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string LocalScene_UM {
			get {
				return ResourceManager.GetString("LocalScene_UM", resourceCulture);
			}
		}
		
		public static string LogicCounter_DHD {
			get {
				return ResourceManager.GetString("LogicCounter_DHD", resourceCulture);
			}
		}
		
		public static string LogicCounter_SC {
			get {
				return ResourceManager.GetString("LogicCounter_SC", resourceCulture);
			}
		}
		
		public static string LogicCounter_TB {
			get {
				return ResourceManager.GetString("LogicCounter_TB", resourceCulture);
			}
		}
		
		public static string LogicCounter_TB_DefaultName {
			get {
				return ResourceManager.GetString("LogicCounter_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string LogicCounter_UM {
			get {
				return ResourceManager.GetString("LogicCounter_UM", resourceCulture);
			}
		}
		
		public static string LogicCounter_Event_Overrun_Tooltip {
			get {
				return ResourceManager.GetString("LogicCounter_Event_Overrun_Tooltip", resourceCulture);
			}
		}
		
		public static string LogicCounter_Event_Underrun_Tooltip {
			get {
				return ResourceManager.GetString("LogicCounter_Event_Underrun_Tooltip", resourceCulture);
			}
		}
		
		public static string LogicCounter_Event_StartReached_Tooltip {
			get {
				return ResourceManager.GetString("LogicCounter_Event_StartReached_Tooltip", resourceCulture);
			}
		}
		
		public static string LogicCounter_Event_EndReached_Tooltip {
			get {
				return ResourceManager.GetString("LogicCounter_Event_EndReached_Tooltip", resourceCulture);
			}
		}
		
		public static string LogicToggle_DHD {
			get {
				return ResourceManager.GetString("LogicToggle_DHD", resourceCulture);
			}
		}
		
		public static string LogicToggle_SC {
			get {
				return ResourceManager.GetString("LogicToggle_SC", resourceCulture);
			}
		}
		
		public static string LogicToggle_TB {
			get {
				return ResourceManager.GetString("LogicToggle_TB", resourceCulture);
			}
		}
		
		public static string LogicToggle_TB_DefaultName {
			get {
				return ResourceManager.GetString("LogicToggle_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string LogicToggle_UM {
			get {
				return ResourceManager.GetString("LogicToggle_UM", resourceCulture);
			}
		}
		
		public static string LogNode_DHD {
			get {
				return ResourceManager.GetString("LogNode_DHD", resourceCulture);
			}
		}
		
		public static string LogNode_SC {
			get {
				return ResourceManager.GetString("LogNode_SC", resourceCulture);
			}
		}
		
		public static string LogNode_TB {
			get {
				return ResourceManager.GetString("LogNode_TB", resourceCulture);
			}
		}
		
		public static string LogNode_TB_DefaultName {
			get {
				return ResourceManager.GetString("LogNode_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string LogNode_UM {
			get {
				return ResourceManager.GetString("LogNode_UM", resourceCulture);
			}
		}
        public static string LoopBreaker_DHD
        {
            get
            {
                return ResourceManager.GetString("LoopBreaker_DHD", resourceCulture);
            }
        }

        public static string LoopBreaker_SC
        {
            get
            {
                return ResourceManager.GetString("LoopBreaker_SC", resourceCulture);
            }
        }

        public static string LoopBreaker_TB
        {
            get
            {
                return ResourceManager.GetString("LoopBreaker_TB", resourceCulture);
            }
        }

        public static string LoopBreaker_TB_DefaultName
        {
            get
            {
                return ResourceManager.GetString("LoopBreaker_TB_DefaultName", resourceCulture);
            }
        }

        public static string LoopBreaker_UM
        {
            get
            {
                return ResourceManager.GetString("LoopBreaker_UM", resourceCulture);
            }
        }
		
		public static string LTC_LineIn_DHD {
			get {
				return ResourceManager.GetString("LTC_LineIn_DHD", resourceCulture);
			}
		}
		
		public static string LTC_LineIn_TB {
			get {
				return ResourceManager.GetString("LTC_LineIn_TB", resourceCulture);
			}
		}
		
		public static string LTC_LineIn_TB_DefaultName {
			get {
				return ResourceManager.GetString("LTC_LineIn_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string LTC_LineIn_UM {
			get {
				return ResourceManager.GetString("LTC_LineIn_UM", resourceCulture);
			}
		}
		
		public static string MakeURL_DHD {
			get {
				return ResourceManager.GetString("MakeURL_DHD", resourceCulture);
			}
		}
		
		public static string MakeURL_SC {
			get {
				return ResourceManager.GetString("MakeURL_SC", resourceCulture);
			}
		}
		
		public static string MakeURL_TB {
			get {
				return ResourceManager.GetString("MakeURL_TB", resourceCulture);
			}
		}
		
		public static string MakeURL_TB_DefaultName {
			get {
				return ResourceManager.GetString("MakeURL_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MakeURL_UM {
			get {
				return ResourceManager.GetString("MakeURL_UM", resourceCulture);
			}
		}
		
		public static string MapAxis_TB {
			get {
				return ResourceManager.GetString("MapAxis_TB", resourceCulture);
			}
		}
		
		public static string MappingProvider_TB {
			get {
				return ResourceManager.GetString("MappingProvider_TB", resourceCulture);
			}
		}

		public static string Mask3DBase_DHD {
			get {
				return ResourceManager.GetString("Mask3DBase_DHD", resourceCulture);
			}
		}

		public static string Mask3DBase_SC {
			get {
				return ResourceManager.GetString("Mask3DBase_SC", resourceCulture);
			}
		}
		
		public static string Mask3DBase_TB {
			get {
				return ResourceManager.GetString("Mask3DBase_TB", resourceCulture);
			}
		}
		
		public static string Mask3DBase_UM {
			get {
				return ResourceManager.GetString("Mask3DBase_UM", resourceCulture);
			}
		}

		public static string Mask3DSet_DHD {
			get {
				return ResourceManager.GetString("Mask3DSet_DHD", resourceCulture);
			}
		}

		public static string Mask3DSet_LG {
			get {
				return ResourceManager.GetString("Mask3DSet_LG", resourceCulture);
			}
		}
		
		public static string Mask3DSet_Name_SetMask {
			get {
				return ResourceManager.GetString("Mask3DSet_Name_SetMask", resourceCulture);
			}
		}

		public static string Mask3DSet_SC {
			get {
				return ResourceManager.GetString("Mask3DSet_SC", resourceCulture);
			}
		}
		
		public static string Mask3DSet_TB {
			get {
				return ResourceManager.GetString("Mask3DSet_TB", resourceCulture);
			}
		}
		
		public static string Mask3DSet_UM {
			get {
				return ResourceManager.GetString("Mask3DSet_UM", resourceCulture);
			}
		}
		
		public static string Mask3DSet_Verb_ShowMask {
			get {
				return ResourceManager.GetString("Mask3DSet_Verb_ShowMask", resourceCulture);
			}
		}

		public static string Mask3DUse_DHD {
			get {
				return ResourceManager.GetString("Mask3DUse_DHD", resourceCulture);
			}
		}

		public static string Mask3DUse_LG {
			get {
				return ResourceManager.GetString("Mask3DUse_LG", resourceCulture);
			}
		}
		
		public static string Mask3DUse_Name_UseMask {
			get {
				return ResourceManager.GetString("Mask3DUse_Name_UseMask", resourceCulture);
			}
		}

		public static string Mask3DUse_SC {
			get {
				return ResourceManager.GetString("Mask3DUse_SC", resourceCulture);
			}
		}
		
		public static string Mask3DUse_TB {
			get {
				return ResourceManager.GetString("Mask3DUse_TB", resourceCulture);
			}
		}
		
		public static string Mask3DUse_UM {
			get {
				return ResourceManager.GetString("Mask3DUse_UM", resourceCulture);
			}
		}
		
		public static string MaterialV6_DHD {
			get {
				return ResourceManager.GetString("MaterialV6_DHD", resourceCulture);
			}
		}
		
		public static string MaterialV6_LG {
			get {
				return ResourceManager.GetString("MaterialV6_LG", resourceCulture);
			}
		}
		
		public static string MaterialV6_SC {
			get {
				return ResourceManager.GetString("MaterialV6_SC", resourceCulture);
			}
		}

		public static string MaterialV6_SC10 {
			get {
				return ResourceManager.GetString("MaterialV6_SC10", resourceCulture);
			}
		}

		public static string MaterialV6_SC11 {
			get {
				return ResourceManager.GetString("MaterialV6_SC11", resourceCulture);
			}
		}

		public static string MaterialV6_SC12 {
			get {
				return ResourceManager.GetString("MaterialV6_SC12", resourceCulture);
			}
		}

		public static string MaterialV6_SC13 {
			get {
				return ResourceManager.GetString("MaterialV6_SC13", resourceCulture);
			}
		}

		public static string MaterialV6_SC14 {
			get {
				return ResourceManager.GetString("MaterialV6_SC14", resourceCulture);
			}
		}

		public static string MaterialV6_SC15 {
			get {
				return ResourceManager.GetString("MaterialV6_SC15", resourceCulture);
			}
		}

		public static string MaterialV6_SC16 {
			get {
				return ResourceManager.GetString("MaterialV6_SC16", resourceCulture);
			}
		}

		public static string MaterialV6_SC2 {
			get {
				return ResourceManager.GetString("MaterialV6_SC2", resourceCulture);
			}
		}

		public static string MaterialV6_SC3 {
			get {
				return ResourceManager.GetString("MaterialV6_SC3", resourceCulture);
			}
		}

		public static string MaterialV6_SC4 {
			get {
				return ResourceManager.GetString("MaterialV6_SC4", resourceCulture);
			}
		}

		public static string MaterialV6_SC5 {
			get {
				return ResourceManager.GetString("MaterialV6_SC5", resourceCulture);
			}
		}

		public static string MaterialV6_SC6 {
			get {
				return ResourceManager.GetString("MaterialV6_SC6", resourceCulture);
			}
		}

		public static string MaterialV6_SC7 {
			get {
				return ResourceManager.GetString("MaterialV6_SC7", resourceCulture);
			}
		}

		public static string MaterialV6_SC8 {
			get {
				return ResourceManager.GetString("MaterialV6_SC8", resourceCulture);
			}
		}

		public static string MaterialV6_SC9 {
			get {
				return ResourceManager.GetString("MaterialV6_SC9", resourceCulture);
			}
		}

		public static string MaterialV6_TB {
			get {
				return ResourceManager.GetString("MaterialV6_TB", resourceCulture);
			}
		}
		
		public static string MaterialV6_UM {
			get {
				return ResourceManager.GetString("MaterialV6_UM", resourceCulture);
			}
		}
		
		public static string MaterialV6_UM2 {
			get {
				return ResourceManager.GetString("MaterialV6_UM2", resourceCulture);
			}
		}

		public static string MaterialV6_UM3 {
			get {
				return ResourceManager.GetString("MaterialV6_UM3", resourceCulture);
			}
		}

		public static string MaterialV6_UM4 {
			get {
				return ResourceManager.GetString("MaterialV6_UM4", resourceCulture);
			}
		}

		public static string MaterialV6_UM5 {
			get {
				return ResourceManager.GetString("MaterialV6_UM5", resourceCulture);
			}
		}

		public static string MaterialV6_UM6 {
			get {
				return ResourceManager.GetString("MaterialV6_UM6", resourceCulture);
			}
		}
		
		public static string MaterialV6C_DHD {
			get {
				return ResourceManager.GetString("MaterialV6C_DHD", resourceCulture);
			}
		}
		
		public static string MaterialV6C_LG {
			get {
				return ResourceManager.GetString("MaterialV6C_LG", resourceCulture);
			}
		}
		
		public static string MaterialV6C_SC {
			get {
				return ResourceManager.GetString("MaterialV6C_SC", resourceCulture);
			}
		}

		public static string MaterialV6C_SC10 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC10", resourceCulture);
			}
		}

		public static string MaterialV6C_SC11 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC11", resourceCulture);
			}
		}

		public static string MaterialV6C_SC12 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC12", resourceCulture);
			}
		}

		public static string MaterialV6C_SC13 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC13", resourceCulture);
			}
		}

		public static string MaterialV6C_SC14 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC14", resourceCulture);
			}
		}

		public static string MaterialV6C_SC15 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC15", resourceCulture);
			}
		}

		public static string MaterialV6C_SC16 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC16", resourceCulture);
			}
		}

		public static string MaterialV6C_SC2 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC2", resourceCulture);
			}
		}

		public static string MaterialV6C_SC3 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC3", resourceCulture);
			}
		}

		public static string MaterialV6C_SC4 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC4", resourceCulture);
			}
		}

		public static string MaterialV6C_SC5 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC5", resourceCulture);
			}
		}

		public static string MaterialV6C_SC6 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC6", resourceCulture);
			}
		}

		public static string MaterialV6C_SC7 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC7", resourceCulture);
			}
		}

		public static string MaterialV6C_SC8 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC8", resourceCulture);
			}
		}

		public static string MaterialV6C_SC9 {
			get {
				return ResourceManager.GetString("MaterialV6C_SC9", resourceCulture);
			}
		}

		public static string MaterialV6C_TB {
			get {
				return ResourceManager.GetString("MaterialV6C_TB", resourceCulture);
			}
		}
		
		public static string MaterialV6C_UM {
			get {
				return ResourceManager.GetString("MaterialV6C_UM", resourceCulture);
			}
		}
		
		public static string MaterialV6C_UM2 {
			get {
				return ResourceManager.GetString("MaterialV6C_UM2", resourceCulture);
			}
		}

		public static string MaterialV6C_UM3 {
			get {
				return ResourceManager.GetString("MaterialV6C_UM3", resourceCulture);
			}
		}

		public static string MaterialV6C_UM4 {
			get {
				return ResourceManager.GetString("MaterialV6C_UM4", resourceCulture);
			}
		}

		public static string MaterialV6C_UM5 {
			get {
				return ResourceManager.GetString("MaterialV6C_UM5", resourceCulture);
			}
		}

		public static string MaterialV6C_UM6 {
			get {
				return ResourceManager.GetString("MaterialV6C_UM6", resourceCulture);
			}
		}
		
		public static string MatrixAxis_DHD {
			get {
				return ResourceManager.GetString("MatrixAxis_DHD", resourceCulture);
			}
		}
		
		public static string MatrixAxis_SC {
			get {
				return ResourceManager.GetString("MatrixAxis_SC", resourceCulture);
			}
		}
		
		public static string MatrixAxis_TB {
			get {
				return ResourceManager.GetString("MatrixAxis_TB", resourceCulture);
			}
		}
		
		public static string MatrixAxis_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixAxis_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixAxis_UM {
			get {
				return ResourceManager.GetString("MatrixAxis_UM", resourceCulture);
			}
		}
		
		public static string MatrixIdentity_DHD {
			get {
				return ResourceManager.GetString("MatrixIdentity_DHD", resourceCulture);
			}
		}
		
		public static string MatrixIdentity_SC {
			get {
				return ResourceManager.GetString("MatrixIdentity_SC", resourceCulture);
			}
		}
		
		public static string MatrixIdentity_TB {
			get {
				return ResourceManager.GetString("MatrixIdentity_TB", resourceCulture);
			}
		}
		
		public static string MatrixIdentity_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixIdentity_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixIdentity_UM {
			get {
				return ResourceManager.GetString("MatrixIdentity_UM", resourceCulture);
			}
		}
		
		public static string MatrixManual_DHD {
			get {
				return ResourceManager.GetString("MatrixManual_DHD", resourceCulture);
			}
		}
		
		public static string MatrixManual_SC {
			get {
				return ResourceManager.GetString("MatrixManual_SC", resourceCulture);
			}
		}
		
		public static string MatrixManual_TB {
			get {
				return ResourceManager.GetString("MatrixManual_TB", resourceCulture);
			}
		}
		
		public static string MatrixManual_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixManual_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixManual_UM {
			get {
				return ResourceManager.GetString("MatrixManual_UM", resourceCulture);
			}
		}
		
		public static string MatrixMorph_DHD {
			get {
				return ResourceManager.GetString("MatrixMorph_DHD", resourceCulture);
			}
		}
		
		public static string MatrixMorph_SC {
			get {
				return ResourceManager.GetString("MatrixMorph_SC", resourceCulture);
			}
		}
		
		public static string MatrixMorph_TB {
			get {
				return ResourceManager.GetString("MatrixMorph_TB", resourceCulture);
			}
		}
		
		public static string MatrixMorph_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixMorph_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixMorph_UM {
			get {
				return ResourceManager.GetString("MatrixMorph_UM", resourceCulture);
			}
		}
		
		public static string MatrixOperation_DHD {
			get {
				return ResourceManager.GetString("MatrixOperation_DHD", resourceCulture);
			}
		}
		
		public static string MatrixOperation_SC {
			get {
				return ResourceManager.GetString("MatrixOperation_SC", resourceCulture);
			}
		}
		
		public static string MatrixOperation_TB {
			get {
				return ResourceManager.GetString("MatrixOperation_TB", resourceCulture);
			}
		}
		
		public static string MatrixOperation_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixOperation_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixOperation_UM {
			get {
				return ResourceManager.GetString("MatrixOperation_UM", resourceCulture);
			}
		}
		
		public static string MatrixProjection_TB {
			get {
				return ResourceManager.GetString("MatrixProjection_TB", resourceCulture);
			}
		}
		
		public static string MatrixProjection_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixProjection_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixRotationXYZ_DHD {
			get {
				return ResourceManager.GetString("MatrixRotationXYZ_DHD", resourceCulture);
			}
		}
		
		public static string MatrixRotationXYZ_SC {
			get {
				return ResourceManager.GetString("MatrixRotationXYZ_SC", resourceCulture);
			}
		}
		
		public static string MatrixRotationXYZ_TB {
			get {
				return ResourceManager.GetString("MatrixRotationXYZ_TB", resourceCulture);
			}
		}
		
		public static string MatrixRotationXYZ_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixRotationXYZ_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixRotationXYZ_UM {
			get {
				return ResourceManager.GetString("MatrixRotationXYZ_UM", resourceCulture);
			}
		}
		
		public static string MatrixScaling_DHD {
			get {
				return ResourceManager.GetString("MatrixScaling_DHD", resourceCulture);
			}
		}
		
		public static string MatrixScaling_SC {
			get {
				return ResourceManager.GetString("MatrixScaling_SC", resourceCulture);
			}
		}
		
		public static string MatrixScaling_TB {
			get {
				return ResourceManager.GetString("MatrixScaling_TB", resourceCulture);
			}
		}
		
		public static string MatrixScaling_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixScaling_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixScaling_UM {
			get {
				return ResourceManager.GetString("MatrixScaling_UM", resourceCulture);
			}
		}
		
		public static string MatrixSwitch_DHD {
			get {
				return ResourceManager.GetString("MatrixSwitch_DHD", resourceCulture);
			}
		}
		
		public static string MatrixSwitch_SC {
			get {
				return ResourceManager.GetString("MatrixSwitch_SC", resourceCulture);
			}
		}
		
		public static string MatrixSwitch_TB {
			get {
				return ResourceManager.GetString("MatrixSwitch_TB", resourceCulture);
			}
		}
		
		public static string MatrixSwitch_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixSwitch_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixSwitch_UM {
			get {
				return ResourceManager.GetString("MatrixSwitch_UM", resourceCulture);
			}
		}
		
		public static string MatrixTransformation_DHD {
			get {
				return ResourceManager.GetString("MatrixTransformation_DHD", resourceCulture);
			}
		}
		
		public static string MatrixTransformation_SC {
			get {
				return ResourceManager.GetString("MatrixTransformation_SC", resourceCulture);
			}
		}
		
		public static string MatrixTransformation_TB {
			get {
				return ResourceManager.GetString("MatrixTransformation_TB", resourceCulture);
			}
		}
		
		public static string MatrixTransformation_UM {
			get {
				return ResourceManager.GetString("MatrixTransformation_UM", resourceCulture);
			}
		}
		
		public static string MatrixTranslate_DHD {
			get {
				return ResourceManager.GetString("MatrixTranslate_DHD", resourceCulture);
			}
		}
		
		public static string MatrixTranslate_SC {
			get {
				return ResourceManager.GetString("MatrixTranslate_SC", resourceCulture);
			}
		}
		
		public static string MatrixTranslate_TB {
			get {
				return ResourceManager.GetString("MatrixTranslate_TB", resourceCulture);
			}
		}
		
		public static string MatrixTranslate_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixTranslate_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixTranslate_UM {
			get {
				return ResourceManager.GetString("MatrixTranslate_UM", resourceCulture);
			}
		}
		
		public static string MatrixView_TB {
			get {
				return ResourceManager.GetString("MatrixView_TB", resourceCulture);
			}
		}
		
		public static string MatrixView_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixView_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixZero_DHD {
			get {
				return ResourceManager.GetString("MatrixZero_DHD", resourceCulture);
			}
		}
		
		public static string MatrixZero_SC {
			get {
				return ResourceManager.GetString("MatrixZero_SC", resourceCulture);
			}
		}
		
		public static string MatrixZero_TB {
			get {
				return ResourceManager.GetString("MatrixZero_TB", resourceCulture);
			}
		}
		
		public static string MatrixZero_TB_DefaultName {
			get {
				return ResourceManager.GetString("MatrixZero_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MatrixZero_UM {
			get {
				return ResourceManager.GetString("MatrixZero_UM", resourceCulture);
			}
		}
		
		public static string MirrorFilter_DHD {
			get {
				return ResourceManager.GetString("MirrorFilter_DHD", resourceCulture);
			}
		}
		
		public static string MirrorFilter_LG {
			get {
				return ResourceManager.GetString("MirrorFilter_LG", resourceCulture);
			}
		}
		
		public static string MirrorFilter_SC {
			get {
				return ResourceManager.GetString("MirrorFilter_SC", resourceCulture);
			}
		}
		
		public static string MirrorFilter_TB {
			get {
				return ResourceManager.GetString("MirrorFilter_TB", resourceCulture);
			}
		}
		
		public static string MirrorFilter_UM {
			get {
				return ResourceManager.GetString("MirrorFilter_UM", resourceCulture);
			}
		}
		
		public static string MirrorNode_DHD {
			get {
				return ResourceManager.GetString("MirrorNode_DHD", resourceCulture);
			}
		}
		
		public static string MirrorNode_LG {
			get {
				return ResourceManager.GetString("MirrorNode_LG", resourceCulture);
			}
		}
		
		public static string MirrorNode_SC {
			get {
				return ResourceManager.GetString("MirrorNode_SC", resourceCulture);
			}
		}
		
		public static string MirrorNode_TB {
			get {
				return ResourceManager.GetString("MirrorNode_TB", resourceCulture);
			}
		}
		
		public static string MirrorNode_UM {
			get {
				return ResourceManager.GetString("MirrorNode_UM", resourceCulture);
			}
		}
		
		public static string Mover_DHD {
			get {
				return ResourceManager.GetString("Mover_DHD", resourceCulture);
			}
		}
		
		public static string Mover_SC {
			get {
				return ResourceManager.GetString("Mover_SC", resourceCulture);
			}
		}
		
		public static string Mover_TB {
			get {
				return ResourceManager.GetString("Mover_TB", resourceCulture);
			}
		}
		
		public static string Mover_TB_DefaultName {
			get {
				return ResourceManager.GetString("Mover_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string Mover_UM {
			get {
				return ResourceManager.GetString("Mover_UM", resourceCulture);
			}
		}
		
		public static string MovieClipAdvanced_DHD {
			get {
				return ResourceManager.GetString("MovieClipAdvanced_DHD", resourceCulture);
			}
		}
		
		public static string MovieClipAdvanced_SC {
			get {
				return ResourceManager.GetString("MovieClipAdvanced_SC", resourceCulture);
			}
		}
		
		public static string MovieClipAdvanced_TB {
			get {
				return ResourceManager.GetString("MovieClipAdvanced_TB", resourceCulture);
			}
		}
		
		public static string MovieClipAdvanced_TB_DefaultName {
			get {
				return ResourceManager.GetString("MovieClipAdvanced_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MovieClipAdvanced_UM {
			get {
				return ResourceManager.GetString("MovieClipAdvanced_UM", resourceCulture);
			}
		}
		
		public static string MovieFrame_DHD {
			get {
				return ResourceManager.GetString("MovieFrame_DHD", resourceCulture);
			}
		}
		
		public static string MovieFrame_SC {
			get {
				return ResourceManager.GetString("MovieFrame_SC", resourceCulture);
			}
		}
		
		public static string MovieFrame_TB {
			get {
				return ResourceManager.GetString("MovieFrame_TB", resourceCulture);
			}
		}
		
		public static string MovieFrame_TB_DefaultName {
			get {
				return ResourceManager.GetString("MovieFrame_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MovieFrame_UM {
			get {
				return ResourceManager.GetString("MovieFrame_UM", resourceCulture);
			}
		}
		
		public static string MovieStream_DHD {
			get {
				return ResourceManager.GetString("MovieStream_DHD", resourceCulture);
			}
		}
		
		public static string MovieStream_SC {
			get {
				return ResourceManager.GetString("MovieStream_SC", resourceCulture);
			}
		}
		
		public static string MovieStream_TB {
			get {
				return ResourceManager.GetString("MovieStream_TB", resourceCulture);
			}
		}
		
		public static string MovieStream_TB_DefaultName {
			get {
				return ResourceManager.GetString("MovieStream_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MovieStream_UM {
			get {
				return ResourceManager.GetString("MovieStream_UM", resourceCulture);
			}
		}
		
		public static string MovieTester_DHD {
			get {
				return ResourceManager.GetString("MovieTester_DHD", resourceCulture);
			}
		}
		
		public static string MovieTester_SC {
			get {
				return ResourceManager.GetString("MovieTester_SC", resourceCulture);
			}
		}
		
		public static string MovieTester_TB {
			get {
				return ResourceManager.GetString("MovieTester_TB", resourceCulture);
			}
		}
		
		public static string MovieTester_TB_DefaultName {
			get {
				return ResourceManager.GetString("MovieTester_TB_DefaultName", resourceCulture);
			}
		}
		
		public static string MovieTester_UM {
			get {
				return ResourceManager.GetString("MovieTester_UM", resourceCulture);
			}
		}
		
		public static string MultiSwitcher_DHD {
			get {
				return ResourceManager.GetString("MultiSwitcher_DHD", resourceCulture);
			}
		}
		
		public static string MultiSwitcher_SC {
			get {
				return ResourceManager.GetString("MultiSwitcher_SC", resourceCulture);
			}
		}
		
		public static string MultiSwitcher_TB {
			get {
				return ResourceManager.GetString("MultiSwitcher_TB", resourceCulture);
			}
		}
	}
}
