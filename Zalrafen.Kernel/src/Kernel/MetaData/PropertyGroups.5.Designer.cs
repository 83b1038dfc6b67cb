namespace Zalrafen.Kernel.MetaData {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class PropertyGroups {
        

        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgShadowOptions_DN {
            get {
                return ResourceManager.GetString("PgShadowOptions_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to simVS,shadowFilter,simVSSM.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgShadowOptions_TAG {
            get {
                return ResourceManager.GetString("PgShadowOptions_TAG", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgShadowOptionsWithFade_DN {
            get {
                return ResourceManager.GetString("PgShadowOptionsWithFade_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgShadowOptionsWithFade_DN2 {
            get {
                return ResourceManager.GetString("PgShadowOptionsWithFade_DN2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to simVS,shadowFilter,simVSSM.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgShadowOptionsWithFade_TAG {
            get {
                return ResourceManager.GetString("PgShadowOptionsWithFade_TAG", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSimpleDof_DN {
            get {
                return ResourceManager.GetString("PgSimpleDof_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Simulation.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSimulation_DHD {
            get {
                return ResourceManager.GetString("PgSimulation_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Simulation.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSimulation_DHT {
            get {
                return ResourceManager.GetString("PgSimulation_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSimulation_DN {
            get {
                return ResourceManager.GetString("PgSimulation_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to simVS,simGravity,simAttractor.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSimulation_TAG {
            get {
                return ResourceManager.GetString("PgSimulation_TAG", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Simulation.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSimulationCC_DHD {
            get {
                return ResourceManager.GetString("PgSimulationCC_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Simulation.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSimulationCC_DHT {
            get {
                return ResourceManager.GetString("PgSimulationCC_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSimulationCC_DN {
            get {
                return ResourceManager.GetString("PgSimulationCC_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to simVS,simGravity,simAttractor.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSimulationCC_TAG {
            get {
                return ResourceManager.GetString("PgSimulationCC_TAG", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSkyBoxEnvironment_DN {
            get {
                return ResourceManager.GetString("PgSkyBoxEnvironment_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSkyBoxEnvironment_PSD {
            get {
                return ResourceManager.GetString("PgSkyBoxEnvironment_PSD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSkyBoxEnvironment_PSL {
            get {
                return ResourceManager.GetString("PgSkyBoxEnvironment_PSL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSkyBoxIrradiance_DN {
            get {
                return ResourceManager.GetString("PgSkyBoxIrradiance_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSkyBoxReflection_DN {
            get {
                return ResourceManager.GetString("PgSkyBoxReflection_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSkyBoxReflection_PSD {
            get {
                return ResourceManager.GetString("PgSkyBoxReflection_PSD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSkyBoxReflection_PSL {
            get {
                return ResourceManager.GetString("PgSkyBoxReflection_PSL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSkyBoxSpecular_DN {
            get {
                return ResourceManager.GetString("PgSkyBoxSpecular_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSkyBoxTextureIrr_DN {
            get {
                return ResourceManager.GetString("PgSkyBoxTextureIrr_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingCrop_DHD {
            get {
                return ResourceManager.GetString("PgSolidMappingCrop_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingCrop_DHT {
            get {
                return ResourceManager.GetString("PgSolidMappingCrop_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameters.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingCrop_DN {
            get {
                return ResourceManager.GetString("PgSolidMappingCrop_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mapCtrlPosition, mapCtrlRotation, mapCtrlScale, mapCtrlRotationPercent.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingCrop_SC {
            get {
                return ResourceManager.GetString("PgSolidMappingCrop_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping (cropped and adjusted to containg the whole UV square while keeping the original aspect ratio - shows as much of the texture as possible).
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingCrop_UM {
            get {
                return ResourceManager.GetString("PgSolidMappingCrop_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingExtended_DHD {
            get {
                return ResourceManager.GetString("PgSolidMappingExtended_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingExtended_DHT {
            get {
                return ResourceManager.GetString("PgSolidMappingExtended_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameters.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingExtended_DN {
            get {
                return ResourceManager.GetString("PgSolidMappingExtended_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mapCtrlPosition, mapCtrlRotation, mapCtrlRotationAdvanced, mapCtrlScale, mapCtrlRotationPercent.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingExtended_SC {
            get {
                return ResourceManager.GetString("PgSolidMappingExtended_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping (from Advanced Mapping: Gives you an interface to modify the texture mapping in 3D, eg. with Gizmos. Apart from just scaling the texture coords, it allows for applying a skew, a spherical map or using simple projection. All transformed texture coords will be clipped to the valid range).
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingExtended_UM {
            get {
                return ResourceManager.GetString("PgSolidMappingExtended_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingFit_DHD {
            get {
                return ResourceManager.GetString("PgSolidMappingFit_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingFit_DHT {
            get {
                return ResourceManager.GetString("PgSolidMappingFit_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameters.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingFit_DN {
            get {
                return ResourceManager.GetString("PgSolidMappingFit_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mapCtrlPosition, mapCtrlRotation, mapCtrlScale, mapCtrlRotationPercent.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingFit_SC {
            get {
                return ResourceManager.GetString("PgSolidMappingFit_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping (stretched to fit on the mesh and showing the whole texture. might result in some distortion when the aspect ratio of the text differs)..
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingFit_UM {
            get {
                return ResourceManager.GetString("PgSolidMappingFit_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingKaleidoscope_DHD {
            get {
                return ResourceManager.GetString("PgSolidMappingKaleidoscope_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingKaleidoscope_DHT {
            get {
                return ResourceManager.GetString("PgSolidMappingKaleidoscope_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameters.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingKaleidoscope_DN {
            get {
                return ResourceManager.GetString("PgSolidMappingKaleidoscope_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mapCtrlPosition, mapCtrlRotation, mapCtrlRotationAdvanced, mapCtrlScale, mapCtrlRotationPercent.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingKaleidoscope_SC {
            get {
                return ResourceManager.GetString("PgSolidMappingKaleidoscope_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping (from Advanced Mapping: Scales mapping coordinates so that they always range from 0 to 1, regardless of the scale value. The coordinates are mirror-repeated. This is a mixed version of the Repeat and Mirrorrepeat mapping. It is the most complex mapping with possible artifacts like a full black or white background. It&apos;s particularly meant for special effects so you can use background layers and probably masking to avoid undefined areas. With careful setup it will allow for multiple smaller repeated textures on top of a larger one.).
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingKaleidoscope_UM {
            get {
                return ResourceManager.GetString("PgSolidMappingKaleidoscope_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingPolar_DHD {
            get {
                return ResourceManager.GetString("PgSolidMappingPolar_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingPolar_DHT {
            get {
                return ResourceManager.GetString("PgSolidMappingPolar_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameters.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingPolar_DN {
            get {
                return ResourceManager.GetString("PgSolidMappingPolar_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mapCtrlPosition, mapCtrlRotation, mapCtrlScale, mapCtrlRotationPercent.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingPolar_SC {
            get {
                return ResourceManager.GetString("PgSolidMappingPolar_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping (A spherical map like this: Sphere. Scale: only the height and width value is taken and multiplied by 16 and 8 respectively.).
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingPolar_UM {
            get {
                return ResourceManager.GetString("PgSolidMappingPolar_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingStretch_DHD {
            get {
                return ResourceManager.GetString("PgSolidMappingStretch_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingStretch_DHT {
            get {
                return ResourceManager.GetString("PgSolidMappingStretch_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameters.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingStretch_DN {
            get {
                return ResourceManager.GetString("PgSolidMappingStretch_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mapCtrlPosition, mapCtrlRotation, mapCtrlScale, mapCtrlRotationPercent.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingStretch_SC {
            get {
                return ResourceManager.GetString("PgSolidMappingStretch_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping (stretches the original texture to fit the whole UV square).
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingStretch_UM {
            get {
                return ResourceManager.GetString("PgSolidMappingStretch_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingTiles_DHD {
            get {
                return ResourceManager.GetString("PgSolidMappingTiles_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingTiles_DHT {
            get {
                return ResourceManager.GetString("PgSolidMappingTiles_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameters.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingTiles_DN {
            get {
                return ResourceManager.GetString("PgSolidMappingTiles_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mapCtrlPosition, mapCtrlRotation, mapCtrlScale, mapCtrlRotationPercent.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingTiles_SC {
            get {
                return ResourceManager.GetString("PgSolidMappingTiles_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping (from Advanced Mapping: Scales mapping coordinates so that they always range from 0 to 1, regardless of the scale value. The coordinates are repeated only beyond the 0..1 range).
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSolidMappingTiles_UM {
            get {
                return ResourceManager.GetString("PgSolidMappingTiles_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSphere_DN {
            get {
                return ResourceManager.GetString("PgSphere_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSplinePathGeo_DN {
            get {
                return ResourceManager.GetString("PgSplinePathGeo_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSplinePathLoader_DN {
            get {
                return ResourceManager.GetString("PgSplinePathLoader_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSplinePathLoader_PSL {
            get {
                return ResourceManager.GetString("PgSplinePathLoader_PSL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSplinePathLoader_PSL2 {
            get {
                return ResourceManager.GetString("PgSplinePathLoader_PSL2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSplinePathLoader_PSL3 {
            get {
                return ResourceManager.GetString("PgSplinePathLoader_PSL3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSplinePathProperty_DN {
            get {
                return ResourceManager.GetString("PgSplinePathProperty_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSplinePathSelectSegments_DN {
            get {
                return ResourceManager.GetString("PgSplinePathSelectSegments_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSplinePathSubdivide_DN {
            get {
                return ResourceManager.GetString("PgSplinePathSubdivide_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSsaoSimple_DN {
            get {
                return ResourceManager.GetString("PgSsaoSimple_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgStrip1D_DN {
            get {
                return ResourceManager.GetString("PgStrip1D_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loader.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgStrip1D_TAG {
            get {
                return ResourceManager.GetString("PgStrip1D_TAG", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgStrip2D_DN {
            get {
                return ResourceManager.GetString("PgStrip2D_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loader.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgStrip2D_TAG {
            get {
                return ResourceManager.GetString("PgStrip2D_TAG", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgStripMapper2D_DN {
            get {
                return ResourceManager.GetString("PgStripMapper2D_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgStripMapper2D_DN_short {
            get {
                return ResourceManager.GetString("PgStripMapper2D_DN_short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSvgFileLoader_DN {
            get {
                return ResourceManager.GetString("PgSvgFileLoader_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSvgFileLoaderWS_DN {
            get {
                return ResourceManager.GetString("PgSvgFileLoaderWS_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loader.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSvgLoader_DHD {
            get {
                return ResourceManager.GetString("PgSvgLoader_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loader.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSvgLoader_DHT {
            get {
                return ResourceManager.GetString("PgSvgLoader_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSvgLoader_DN {
            get {
                return ResourceManager.GetString("PgSvgLoader_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodSvgRenderProperties,lodSvgLocalPos,lodSvgRotation,lodSvgScale.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSvgLoader_SC {
            get {
                return ResourceManager.GetString("PgSvgLoader_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loader.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSvgLoader_UM {
            get {
                return ResourceManager.GetString("PgSvgLoader_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSvgTextLoader_DN {
            get {
                return ResourceManager.GetString("PgSvgTextLoader_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgSvgTextLoaderWS_DN {
            get {
                return ResourceManager.GetString("PgSvgTextLoaderWS_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale &amp; Sample.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_DN {
            get {
                return ResourceManager.GetString("PgTexture_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexProperties.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD {
            get {
                return ResourceManager.GetString("PgTexture_PSD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD10.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD10 {
            get {
                return ResourceManager.GetString("PgTexture_PSD10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD11.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD11 {
            get {
                return ResourceManager.GetString("PgTexture_PSD11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD12.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD12 {
            get {
                return ResourceManager.GetString("PgTexture_PSD12", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD13.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD13 {
            get {
                return ResourceManager.GetString("PgTexture_PSD13", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD2.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD2 {
            get {
                return ResourceManager.GetString("PgTexture_PSD2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD3.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD3 {
            get {
                return ResourceManager.GetString("PgTexture_PSD3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD4.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD4 {
            get {
                return ResourceManager.GetString("PgTexture_PSD4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD5.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD5 {
            get {
                return ResourceManager.GetString("PgTexture_PSD5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD6.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD6 {
            get {
                return ResourceManager.GetString("PgTexture_PSD6", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD7.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD7 {
            get {
                return ResourceManager.GetString("PgTexture_PSD7", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD8.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD8 {
            get {
                return ResourceManager.GetString("PgTexture_PSD8", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexD9.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSD9 {
            get {
                return ResourceManager.GetString("PgTexture_PSD9", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexSource,lodTexScale,lodTexMaskPath,lodTexMaskPct,lodTexStyle,lodTexColor,lodTexDepth,lodTexOpacity.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL {
            get {
                return ResourceManager.GetString("PgTexture_PSL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMask.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL10 {
            get {
                return ResourceManager.GetString("PgTexture_PSL10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMaskPath.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL11 {
            get {
                return ResourceManager.GetString("PgTexture_PSL11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMaskPct.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL12 {
            get {
                return ResourceManager.GetString("PgTexture_PSL12", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexStyle.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL13 {
            get {
                return ResourceManager.GetString("PgTexture_PSL13", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexSource.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL2 {
            get {
                return ResourceManager.GetString("PgTexture_PSL2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexScale.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL3 {
            get {
                return ResourceManager.GetString("PgTexture_PSL3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMaskPath.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL4 {
            get {
                return ResourceManager.GetString("PgTexture_PSL4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMaskPct.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL5 {
            get {
                return ResourceManager.GetString("PgTexture_PSL5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexColor.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL6 {
            get {
                return ResourceManager.GetString("PgTexture_PSL6", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexDepth.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL7 {
            get {
                return ResourceManager.GetString("PgTexture_PSL7", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexOpacity.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL8 {
            get {
                return ResourceManager.GetString("PgTexture_PSL8", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMask.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTexture_PSL9 {
            get {
                return ResourceManager.GetString("PgTexture_PSL9", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureAnimationLoader_DN {
            get {
                return ResourceManager.GetString("PgTextureAnimationLoader_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TextureComputation.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureComp_DN {
            get {
                return ResourceManager.GetString("PgTextureComp_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to texFunction.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureComp_TAG {
            get {
                return ResourceManager.GetString("PgTextureComp_TAG", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Load &amp; Wrap.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_DN {
            get {
                return ResourceManager.GetString("PgTextureLoader_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PSD_Wrap1.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodCopyD10.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD10 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodBackD2.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD11 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to hasAlpha.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD12 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD12", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodBackD4.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD13 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD13", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodScale.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD14 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD14", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodWrapD1.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD15 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD15", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodProjCenterD1.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD16 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD16", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodProjCenterD2.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD17 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD17", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTypeRep.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD18 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD18", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodOffset.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD19 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD19", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodCopyD2.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD2 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodOffsetD1.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD20 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD20", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodOffsetD2.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD21 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD21", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodEdgeD1.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD22 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD22", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodEdgeD2.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD23 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD23", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodSizeD1.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD3 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodSizeD2.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD4 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodCopyD1.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD5 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodCopyD4.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD6 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD6", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodCopyD6.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD7 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD7", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodCopyD8.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD8 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD8", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodBackD1.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSD9 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSD9", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexPath,lodTexMaskPath,lodTexWrap,lodTexFilter,lodTexMaskTile,lodTexMaskPct.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to fltTexMinLodBias.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL10 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to hasMaskWraps.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL11 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexPathData.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL12 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL12", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMaskPathData.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL13 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL13", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMaskPathStyle.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL14 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL14", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to bLinForceNoCrop.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL15 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL15", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string PgTextureLoader_PSL16 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL16", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string PgTextureLoader_PSL17 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL17", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string PgTextureLoader_PSL18 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL18", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string PgTextureLoader_PSL19 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL19", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexPath.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL2 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string PgTextureLoader_PSL20 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL20", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string PgTextureLoader_PSL21 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL21", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string PgTextureLoader_PSL22 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL22", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string PgTextureLoader_PSL23 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL23", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMaskPath.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL3 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexWrap.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL4 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexFilter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL5 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMaskTile.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL6 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL6", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexMaskPct.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL7 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL7", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to bLinClamp.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL8 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL8", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to fltTexMipLodBias.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureLoader_PSL9 {
            get {
                return ResourceManager.GetString("PgTextureLoader_PSL9", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_DN {
            get {
                return ResourceManager.GetString("PgTextureProperty_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propProperties.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSD {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propD2.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSD2 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSD2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propD3.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSD3 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSD3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propD4.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSD4 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSD4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propD5.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSD5 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSD5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propD6.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSD6 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSD6", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propD7.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSD7 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSD7", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propD8.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSD8 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSD8", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to prop.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSL {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to index.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSL2 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSL2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to prop.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSL3 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSL3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propWrap.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSL4 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSL4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propFilter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSL5 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSL5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propMaskTile.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSL6 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSL6", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propMaskPct.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSL7 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSL7", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to propData.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureProperty_PSL8 {
            get {
                return ResourceManager.GetString("PgTextureProperty_PSL8", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureSamplerAdvanced_DN {
            get {
                return ResourceManager.GetString("PgTextureSamplerAdvanced_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureSamplerFromAbove_DN {
            get {
                return ResourceManager.GetString("PgTextureSamplerFromAbove_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureSamplerSimple_DN {
            get {
                return ResourceManager.GetString("PgTextureSamplerSimple_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodTexSamplerPos.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureSamplerSimple_PSD {
            get {
                return ResourceManager.GetString("PgTextureSamplerSimple_PSD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodPaintPath.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureSamplerSimple_PSD2 {
            get {
                return ResourceManager.GetString("PgTextureSamplerSimple_PSD2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodMeshGeometry,lodTexSamplerPos,lodCameraSamplerMatrix,lodTexPaintPath.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureSamplerSimple_PSL {
            get {
                return ResourceManager.GetString("PgTextureSamplerSimple_PSL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lodMeshGeometry,lodTexSamplerPos,lodCameraSamplerMatrix,lodTexPaintPath,lodPaintSnapshot.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureSamplerSimple_PSL2 {
            get {
                return ResourceManager.GetString("PgTextureSamplerSimple_PSL2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTextureStripLoader_DN {
            get {
                return ResourceManager.GetString("PgTextureStripLoader_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filmic.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingFilmic_DHD {
            get {
                return ResourceManager.GetString("PgToneMappingFilmic_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filmic.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingFilmic_DHT {
            get {
                return ResourceManager.GetString("PgToneMappingFilmic_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingFilmic_DN {
            get {
                return ResourceManager.GetString("PgToneMappingFilmic_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to simToneMappingShoulder.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingFilmic_SC {
            get {
                return ResourceManager.GetString("PgToneMappingFilmic_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Applies the filmic tone-mapping functions: &lt;em&gt;Shoulder compression&lt;/em&gt;â?¯(after [Hable2010], also used in the [Uncharted2] engine) and the barrel distortion filter &lt;em&gt;Lens correction&lt;/em&gt;.
        ///
        ///Those functions can be modified using the param &apos;Gamma&apos; according to the named article.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingFilmic_UM {
            get {
                return ResourceManager.GetString("PgToneMappingFilmic_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Linear.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingLinear_DHD {
            get {
                return ResourceManager.GetString("PgToneMappingLinear_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Linear.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingLinear_DHT {
            get {
                return ResourceManager.GetString("PgToneMappingLinear_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingLinear_DN {
            get {
                return ResourceManager.GetString("PgToneMappingLinear_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to simToneMapping.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingLinear_SC {
            get {
                return ResourceManager.GetString("PgToneMappingLinear_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Applies exposure on the image by adjusting the input range.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingLinear_UM {
            get {
                return ResourceManager.GetString("PgToneMappingLinear_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reinhard.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingReinhard_DHD {
            get {
                return ResourceManager.GetString("PgToneMappingReinhard_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reinhard.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingReinhard_DHT {
            get {
                return ResourceManager.GetString("PgToneMappingReinhard_DHT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingReinhard_DN {
            get {
                return ResourceManager.GetString("PgToneMappingReinhard_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to simToneMappingShoulder,simToneMappingReinhard.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingReinhard_SC {
            get {
                return ResourceManager.GetString("PgToneMappingReinhard_SC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Adapts the image to the &lt;em&gt;dynamic range&lt;/em&gt; of the target monitor using the function &lt;em&gt;Shoulder compression&lt;/em&gt;â?¯(after [Reinhard2002]).
        ///
        ///To fit the HDR result to be presentable layer &apos;ToneMappingLinear&apos; should be applied afterwards. Thereby turn off param &apos;Use lossy compression&apos;.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgToneMappingReinhard_UM {
            get {
                return ResourceManager.GetString("PgToneMappingReinhard_UM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTorus_DN {
            get {
                return ResourceManager.GetString("PgTorus_DN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VR.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTrackedDevice_DHD {
            get {
                return ResourceManager.GetString("PgTrackedDevice_DHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VR.
        /// </summary>
        /// <remarks>
        ///   Do not localize this (since it refers to a name in the language XML File).
        /// </remarks>
        public static string PgTrackedDevice_DHT {
            get {
                return ResourceManager.GetString("PgTrackedDevice_DHT", resourceCulture);
            }
        }
    }
}
