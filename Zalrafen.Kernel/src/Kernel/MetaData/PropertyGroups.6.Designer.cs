namespace Zalrafen.Kernel.MetaData {
    public partial class PropertyGroups {

        public static string PgTrackedDevice_DN {
            get {
                return ResourceManager.GetString("PgTrackedDevice_DN", resourceCulture);
            }
        }

        public static string PgTrackedDevice_UM {
            get {
                return ResourceManager.GetString("PgTrackedDevice_UM", resourceCulture);
            }
        }

        public static string PgTrackedDevice_UM2 {
            get {
                return ResourceManager.GetString("PgTrackedDevice_UM2", resourceCulture);
            }
        }

        public static string PgTrackedHmd_DHD {
            get {
                return ResourceManager.GetString("PgTrackedHmd_DHD", resourceCulture);
            }
        }

        public static string PgTrackedHmd_DHT {
            get {
                return ResourceManager.GetString("PgTrackedHmd_DHT", resourceCulture);
            }
        }

        public static string PgTrackedHmd_DN {
            get {
                return ResourceManager.GetString("PgTrackedHmd_DN", resourceCulture);
            }
        }

        public static string PgTrackedOculusController_DHD {
            get {
                return ResourceManager.GetString("PgTrackedOculusController_DHD", resourceCulture);
            }
        }

        public static string PgTrackedOculusController_DHT {
            get {
                return ResourceManager.GetString("PgTrackedOculusController_DHT", resourceCulture);
            }
        }

        public static string PgTrackedOculusController_DN {
            get {
                return ResourceManager.GetString("PgTrackedOculusController_DN", resourceCulture);
            }
        }

        public static string PgTrackedReference_DHD {
            get {
                return ResourceManager.GetString("PgTrackedReference_DHD", resourceCulture);
            }
        }

        public static string PgTrackedReference_DHT {
            get {
                return ResourceManager.GetString("PgTrackedReference_DHT", resourceCulture);
            }
        }

        public static string PgTrackedReference_DN {
            get {
                return ResourceManager.GetString("PgTrackedReference_DN", resourceCulture);
            }
        }

        public static string PgTrackedSamsungOdysseyController_DHD {
            get {
                return ResourceManager.GetString("PgTrackedSamsungOdysseyController_DHD", resourceCulture);
            }
        }

        public static string PgTrackedSamsungOdysseyController_DHT {
            get {
                return ResourceManager.GetString("PgTrackedSamsungOdysseyController_DHT", resourceCulture);
            }
        }

        public static string PgTrackedSamsungOdysseyController_DN {
            get {
                return ResourceManager.GetString("PgTrackedSamsungOdysseyController_DN", resourceCulture);
            }
        }

        public static string PgTrackedViveController_DHD {
            get {
                return ResourceManager.GetString("PgTrackedViveController_DHD", resourceCulture);
            }
        }

        public static string PgTrackedViveController_DHT {
            get {
                return ResourceManager.GetString("PgTrackedViveController_DHT", resourceCulture);
            }
        }

        public static string PgTrackedViveController_DN {
            get {
                return ResourceManager.GetString("PgTrackedViveController_DN", resourceCulture);
            }
        }

        public static string PgTransformationAxis_DN {
            get {
                return ResourceManager.GetString("PgTransformationAxis_DN", resourceCulture);
            }
        }

        public static string PgTransformationAxis_DN_Custom {
            get {
                return ResourceManager.GetString("PgTransformationAxis_DN_Custom", resourceCulture);
            }
        }

        public static string PgTransformationAxis_DN_Identity {
            get {
                return ResourceManager.GetString("PgTransformationAxis_DN_Identity", resourceCulture);
            }
        }

        public static string PgTransformationMatrix_DN {
            get {
                return ResourceManager.GetString("PgTransformationMatrix_DN", resourceCulture);
            }
        }

        public static string PgTransformationMatrix_DN_Custom {
            get {
                return ResourceManager.GetString("PgTransformationMatrix_DN_Custom", resourceCulture);
            }
        }

        public static string PgTransformationMatrix_DN_Identity {
            get {
                return ResourceManager.GetString("PgTransformationMatrix_DN_Identity", resourceCulture);
            }
        }

        public static string PgUvDistort_DN {
            get {
                return ResourceManager.GetString("PgUvDistort_DN", resourceCulture);
            }
        }

        public static string PgUvDistort_PSD {
            get {
                return ResourceManager.GetString("PgUvDistort_PSD", resourceCulture);
            }
        }

        public static string PgUvDistort_PSD2 {
            get {
                return ResourceManager.GetString("PgUvDistort_PSD2", resourceCulture);
            }
        }

        public static string PgUvDistort_PSD3 {
            get {
                return ResourceManager.GetString("PgUvDistort_PSD3", resourceCulture);
            }
        }

        public static string PgUvDistort_PSD4 {
            get {
                return ResourceManager.GetString("PgUvDistort_PSD4", resourceCulture);
            }
        }

        public static string PgUvDistort_PSL {
            get {
                return ResourceManager.GetString("PgUvDistort_PSL", resourceCulture);
            }
        }

        public static string PgUvDistort_PSL2 {
            get {
                return ResourceManager.GetString("PgUvDistort_PSL2", resourceCulture);
            }
        }

        public static string PgUvDistort_PSL3 {
            get {
                return ResourceManager.GetString("PgUvDistort_PSL3", resourceCulture);
            }
        }

        public static string PgUvDistort_PSL4 {
            get {
                return ResourceManager.GetString("PgUvDistort_PSL4", resourceCulture);
            }
        }

        public static string PgUvDistort_TAG {
            get {
                return ResourceManager.GetString("PgUvDistort_TAG", resourceCulture);
            }
        }

        public static string PgVertexNoise_DN {
            get {
                return ResourceManager.GetString("PgVertexNoise_DN", resourceCulture);
            }
        }

        public static string PgVertexNoise_TAG {
            get {
                return ResourceManager.GetString("PgVertexNoise_TAG", resourceCulture);
            }
        }

        public static string PgViveControllerSubsets_DHD {
            get {
                return ResourceManager.GetString("PgViveControllerSubsets_DHD", resourceCulture);
            }
        }

        public static string PgViveControllerSubsets_DHT {
            get {
                return ResourceManager.GetString("PgViveControllerSubsets_DHT", resourceCulture);
            }
        }

        public static string PgViveControllerSubsets_DN {
            get {
                return ResourceManager.GetString("PgViveControllerSubsets_DN", resourceCulture);
            }
        }

        public static string PgZBufferAdvanced_DN {
            get {
                return ResourceManager.GetString("PgZBufferAdvanced_DN", resourceCulture);
            }
        }

        public static string PgZBufferAdvanced_Value_no_WriteNormap {
            get {
                return ResourceManager.GetString("PgZBufferAdvanced_Value_no_WriteNormap", resourceCulture);
            }
        }

        public static string PgZBufferSimple_DN {
            get {
                return ResourceManager.GetString("PgZBufferSimple_DN", resourceCulture);
            }
        }

        public static string PgZBufferSimple_Value_no_Test {
            get {
                return ResourceManager.GetString("PgZBufferSimple_Value_no_Test", resourceCulture);
            }
        }

        public static string PgZBufferSimple_Value_no_Write {
            get {
                return ResourceManager.GetString("PgZBufferSimple_Value_no_Write", resourceCulture);
            }
        }

        public static string PgZBufferSimple_Value_Test {
            get {
                return ResourceManager.GetString("PgZBufferSimple_Value_Test", resourceCulture);
            }
        }

        public static string PgZBufferSimple_Value_Write {
            get {
                return ResourceManager.GetString("PgZBufferSimple_Value_Write", resourceCulture);
            }
        }

        public static string PpIppColorDiffKey_DHD {
            get {
                return ResourceManager.GetString("PpIppColorDiffKey_DHD", resourceCulture);
            }
        }

        public static string PpIppColorDiffKey_DHT {
            get {
                return ResourceManager.GetString("PpIppColorDiffKey_DHT", resourceCulture);
            }
        }

        public static string PpIppColorDiffKey_DN {
            get {
                return ResourceManager.GetString("PpIppColorDiffKey_DN", resourceCulture);
            }
        }

        public static string PpIppColorDiffKey_SC {
            get {
                return ResourceManager.GetString("PpIppColorDiffKey_SC", resourceCulture);
            }
        }

        public static string PpIppColorDiffKey_TAG {
            get {
                return ResourceManager.GetString("PpIppColorDiffKey_TAG", resourceCulture);
            }
        }

        public static string PpIppColorDiffKey_UM {
            get {
                return ResourceManager.GetString("PpIppColorDiffKey_UM", resourceCulture);
            }
        }
    }
}
