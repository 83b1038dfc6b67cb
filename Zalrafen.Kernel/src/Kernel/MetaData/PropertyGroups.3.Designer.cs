namespace Zalrafen.Kernel.MetaData {
    public partial class PropertyGroups {
        
        public static string PgIppUvDistort_DN {
            get {
                return ResourceManager.GetString("PgIppUvDistort_DN", resourceCulture);
            }
        }
        
        public static string PgIppUvDistort_SC {
            get {
                return ResourceManager.GetString("PgIppUvDistort_SC", resourceCulture);
            }
        }
        
        public static string PgIppUvDistort_TAG {
            get {
                return ResourceManager.GetString("PgIppUvDistort_TAG", resourceCulture);
            }
        }
        
        public static string PgIppUvDistort_UM {
            get {
                return ResourceManager.GetString("PgIppUvDistort_UM", resourceCulture);
            }
        }
        
        public static string PgIppUvKaleidoscope_DHD {
            get {
                return ResourceManager.GetString("PgIppUvKaleidoscope_DHD", resourceCulture);
            }
        }
        
        public static string PgIppUvKaleidoscope_DHT {
            get {
                return ResourceManager.GetString("PgIppUvKaleidoscope_DHT", resourceCulture);
            }
        }
        
        public static string PgIppUvKaleidoscope_DN {
            get {
                return ResourceManager.GetString("PgIppUvKaleidoscope_DN", resourceCulture);
            }
        }
        
        public static string PgIppUvKaleidoscope_SC {
            get {
                return ResourceManager.GetString("PgIppUvKaleidoscope_SC", resourceCulture);
            }
        }
        
        public static string PgIppUvKaleidoscope_TAG {
            get {
                return ResourceManager.GetString("PgIppUvKaleidoscope_TAG", resourceCulture);
            }
        }
        
        public static string PgIppUvKaleidoscope_UM {
            get {
                return ResourceManager.GetString("PgIppUvKaleidoscope_UM", resourceCulture);
            }
        }
        
        public static string PgIppUvLens_DHD {
            get {
                return ResourceManager.GetString("PgIppUvLens_DHD", resourceCulture);
            }
        }
        
        public static string PgIppUvLens_DHT {
            get {
                return ResourceManager.GetString("PgIppUvLens_DHT", resourceCulture);
            }
        }
        
        public static string PgIppUvLens_DN {
            get {
                return ResourceManager.GetString("PgIppUvLens_DN", resourceCulture);
            }
        }
        
        public static string PgIppUvLens_SC {
            get {
                return ResourceManager.GetString("PgIppUvLens_SC", resourceCulture);
            }
        }
        
        public static string PgIppUvLens_TAG {
            get {
                return ResourceManager.GetString("PgIppUvLens_TAG", resourceCulture);
            }
        }
        
        public static string PgIppUvLens_UM {
            get {
                return ResourceManager.GetString("PgIppUvLens_UM", resourceCulture);
            }
        }
        
        public static string PgIppUvNoise_DHD {
            get {
                return ResourceManager.GetString("PgIppUvNoise_DHD", resourceCulture);
            }
        }
        
        public static string PgIppUvNoise_DHT {
            get {
                return ResourceManager.GetString("PgIppUvNoise_DHT", resourceCulture);
            }
        }
        
        public static string PgIppUvNoise_DN {
            get {
                return ResourceManager.GetString("PgIppUvNoise_DN", resourceCulture);
            }
        }
        
        public static string PgIppUvNoise_SC {
            get {
                return ResourceManager.GetString("PgIppUvNoise_SC", resourceCulture);
            }
        }
        
        public static string PgIppUvNoise_TAG {
            get {
                return ResourceManager.GetString("PgIppUvNoise_TAG", resourceCulture);
            }
        }
        
        public static string PgIppUvNoise_UM {
            get {
                return ResourceManager.GetString("PgIppUvNoise_UM", resourceCulture);
            }
        }
        
        public static string PgIppUvPolar_DHD {
            get {
                return ResourceManager.GetString("PgIppUvPolar_DHD", resourceCulture);
            }
        }
        
        public static string PgIppUvPolar_DHT {
            get {
                return ResourceManager.GetString("PgIppUvPolar_DHT", resourceCulture);
            }
        }
        
        public static string PgIppUvPolar_DN {
            get {
                return ResourceManager.GetString("PgIppUvPolar_DN", resourceCulture);
            }
        }
        
        public static string PgIppUvPolar_SC {
            get {
                return ResourceManager.GetString("PgIppUvPolar_SC", resourceCulture);
            }
        }
        
        public static string PgIppUvPolar_TAG {
            get {
                return ResourceManager.GetString("PgIppUvPolar_TAG", resourceCulture);
            }
        }
        
        public static string PgIppUvPolar_UM {
            get {
                return ResourceManager.GetString("PgIppUvPolar_UM", resourceCulture);
            }
        }
        
        public static string PgIppUvRationalLens_DHD {
            get {
                return ResourceManager.GetString("PgIppUvRationalLens_DHD", resourceCulture);
            }
        }
        
        public static string PgIppUvRationalLens_DHT {
            get {
                return ResourceManager.GetString("PgIppUvRationalLens_DHT", resourceCulture);
            }
        }
        
        public static string PgIppUvRationalLens_DN {
            get {
                return ResourceManager.GetString("PgIppUvRationalLens_DN", resourceCulture);
            }
        }
        
        public static string PgIppUvRationalLens_SC {
            get {
                return ResourceManager.GetString("PgIppUvRationalLens_SC", resourceCulture);
            }
        }
        
        public static string PgIppUvRationalLens_TAG {
            get {
                return ResourceManager.GetString("PgIppUvRationalLens_TAG", resourceCulture);
            }
        }
        
        public static string PgIppUvRationalLens_UM {
            get {
                return ResourceManager.GetString("PgIppUvRationalLens_UM", resourceCulture);
            }
        }
        
        public static string PgLegacy3D_DN {
            get {
                return ResourceManager.GetString("PgLegacy3D_DN", resourceCulture);
            }
        }
        
        public static string PgLightingBaseColor_DN {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_DN", resourceCulture);
            }
        }
        
        public static string PgLightingBaseColor_Icon_M {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_Icon_M", resourceCulture);
            }
        }
        
        public static string PgLightingBaseColor_PSD {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSD", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSD2 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSD2", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSD3 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSD3", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSD4 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSD4", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSD5 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSD5", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSD6 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSD6", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSD7 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSD7", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSD8 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSD8", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSD9 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSD9", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSL {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSL", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSL2 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSL2", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSL3 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSL3", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSL4 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSL4", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSL5 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSL5", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSL6 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSL6", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSL7 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSL7", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSL8 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSL8", resourceCulture);
            }
        }

        public static string PgLightingBaseColor_PSL9 {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_PSL9", resourceCulture);
            }
        }
        
        public static string PgLightingBaseColor_TAG {
            get {
                return ResourceManager.GetString("PgLightingBaseColor_TAG", resourceCulture);
            }
        }
        
        public static string PgLightingGouraud_DN {
            get {
                return ResourceManager.GetString("PgLightingGouraud_DN", resourceCulture);
            }
        }
        
        public static string PgLightingGouraud_PSD {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSD", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSD2 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSD2", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSD3 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSD3", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSD4 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSD4", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSD5 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSD5", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSD6 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSD6", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSD7 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSD7", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSD8 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSD8", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSD9 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSD9", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSL {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSL", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSL2 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSL2", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSL3 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSL3", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSL4 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSL4", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSL5 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSL5", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSL6 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSL6", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSL7 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSL7", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSL8 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSL8", resourceCulture);
            }
        }

        public static string PgLightingGouraud_PSL9 {
            get {
                return ResourceManager.GetString("PgLightingGouraud_PSL9", resourceCulture);
            }
        }
        
        public static string PgLightingGouraud_TAG {
            get {
                return ResourceManager.GetString("PgLightingGouraud_TAG", resourceCulture);
            }
        }
        
        public static string PgLightingIncidence_DN {
            get {
                return ResourceManager.GetString("PgLightingIncidence_DN", resourceCulture);
            }
        }
        
        public static string PgLightingIncidence_PSD {
            get {
                return ResourceManager.GetString("PgLightingIncidence_PSD", resourceCulture);
            }
        }

        public static string PgLightingIncidence_PSD2 {
            get {
                return ResourceManager.GetString("PgLightingIncidence_PSD2", resourceCulture);
            }
        }

        public static string PgLightingIncidence_PSD3 {
            get {
                return ResourceManager.GetString("PgLightingIncidence_PSD3", resourceCulture);
            }
        }

        public static string PgLightingIncidence_PSD4 {
            get {
                return ResourceManager.GetString("PgLightingIncidence_PSD4", resourceCulture);
            }
        }

        public static string PgLightingIncidence_PSD5 {
            get {
                return ResourceManager.GetString("PgLightingIncidence_PSD5", resourceCulture);
            }
        }

        public static string PgLightingIncidence_PSL {
            get {
                return ResourceManager.GetString("PgLightingIncidence_PSL", resourceCulture);
            }
        }

        public static string PgLightingIncidence_PSL2 {
            get {
                return ResourceManager.GetString("PgLightingIncidence_PSL2", resourceCulture);
            }
        }

        public static string PgLightingIncidence_PSL3 {
            get {
                return ResourceManager.GetString("PgLightingIncidence_PSL3", resourceCulture);
            }
        }

        public static string PgLightingIncidence_PSL4 {
            get {
                return ResourceManager.GetString("PgLightingIncidence_PSL4", resourceCulture);
            }
        }

        public static string PgLightingIncidence_PSL5 {
            get {
                return ResourceManager.GetString("PgLightingIncidence_PSL5", resourceCulture);
            }
        }
        
        public static string PgLightingIncidence_TAG {
            get {
                return ResourceManager.GetString("PgLightingIncidence_TAG", resourceCulture);
            }
        }
        
        public static string PgLightingModel_IsEnabled_M {
            get {
                return ResourceManager.GetString("PgLightingModel_IsEnabled_M", resourceCulture);
            }
        }
        
        public static string PgLightingNoLight_DN {
            get {
                return ResourceManager.GetString("PgLightingNoLight_DN", resourceCulture);
            }
        }
        
        public static string PgLightingNoLight_PSD {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSD", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSD2 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSD2", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSD3 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSD3", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSD4 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSD4", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSD5 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSD5", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSD6 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSD6", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSD7 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSD7", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSD8 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSD8", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSD9 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSD9", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSL {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSL", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSL2 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSL2", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSL3 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSL3", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSL4 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSL4", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSL5 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSL5", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSL6 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSL6", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSL7 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSL7", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSL8 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSL8", resourceCulture);
            }
        }

        public static string PgLightingNoLight_PSL9 {
            get {
                return ResourceManager.GetString("PgLightingNoLight_PSL9", resourceCulture);
            }
        }
        
        public static string PgLightingNoLight_TAG {
            get {
                return ResourceManager.GetString("PgLightingNoLight_TAG", resourceCulture);
            }
        }
        
        public static string PgLightingPhong_DN {
            get {
                return ResourceManager.GetString("PgLightingPhong_DN", resourceCulture);
            }
        }
        
        public static string PgLightingPhong_PSD {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSD", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSD2 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSD2", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSD3 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSD3", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSD4 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSD4", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSD5 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSD5", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSD6 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSD6", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSD7 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSD7", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSD8 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSD8", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSD9 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSD9", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSL {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSL", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSL2 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSL2", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSL3 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSL3", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSL4 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSL4", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSL5 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSL5", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSL6 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSL6", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSL7 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSL7", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSL8 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSL8", resourceCulture);
            }
        }

        public static string PgLightingPhong_PSL9 {
            get {
                return ResourceManager.GetString("PgLightingPhong_PSL9", resourceCulture);
            }
        }
        
        public static string PgLightingPhong_TAG {
            get {
                return ResourceManager.GetString("PgLightingPhong_TAG", resourceCulture);
            }
        }
        
        public static string PgLinkIn_DHD {
            get {
                return ResourceManager.GetString("PgLinkIn_DHD", resourceCulture);
            }
        }
        
        public static string PgLinkIn_DHT {
            get {
                return ResourceManager.GetString("PgLinkIn_DHT", resourceCulture);
            }
        }
        
        public static string PgLinkIn_DN {
            get {
                return ResourceManager.GetString("PgLinkIn_DN", resourceCulture);
            }
        }
        
        public static string PgLinkIn_TAG {
            get {
                return ResourceManager.GetString("PgLinkIn_TAG", resourceCulture);
            }
        }
        
        public static string PgLinkOut_DHD {
            get {
                return ResourceManager.GetString("PgLinkOut_DHD", resourceCulture);
            }
        }
        
        public static string PgLinkOut_DHT {
            get {
                return ResourceManager.GetString("PgLinkOut_DHT", resourceCulture);
            }
        }
        
        public static string PgLinkOut_DN {
            get {
                return ResourceManager.GetString("PgLinkOut_DN", resourceCulture);
            }
        }
        
        public static string PgLinkOut_TAG {
            get {
                return ResourceManager.GetString("PgLinkOut_TAG", resourceCulture);
            }
        }
        
        public static string PgMapping2D_DN {
            get {
                return ResourceManager.GetString("PgMapping2D_DN", resourceCulture);
            }
        }
        
        public static string PgMapping2D_DN_Legacy {
            get {
                return ResourceManager.GetString("PgMapping2D_DN_Legacy", resourceCulture);
            }
        }
        
        public static string PgMapping2D_PSL {
            get {
                return ResourceManager.GetString("PgMapping2D_PSL", resourceCulture);
            }
        }

        public static string PgMapping2D_PSL2 {
            get {
                return ResourceManager.GetString("PgMapping2D_PSL2", resourceCulture);
            }
        }

        public static string PgMapping2D_PSL3 {
            get {
                return ResourceManager.GetString("PgMapping2D_PSL3", resourceCulture);
            }
        }

        public static string PgMapping2D_PSL4 {
            get {
                return ResourceManager.GetString("PgMapping2D_PSL4", resourceCulture);
            }
        }
        
        public static string PgMapping2DMask_DN {
            get {
                return ResourceManager.GetString("PgMapping2DMask_DN", resourceCulture);
            }
        }
        
        public static string PgMapping3DPlain_DN {
            get {
                return ResourceManager.GetString("PgMapping3DPlain_DN", resourceCulture);
            }
        }
        
        public static string PgMapping3DPlain_DN_Legacy {
            get {
                return ResourceManager.GetString("PgMapping3DPlain_DN_Legacy", resourceCulture);
            }
        }
        
        public static string PgMapping3DPlain_PSL {
            get {
                return ResourceManager.GetString("PgMapping3DPlain_PSL", resourceCulture);
            }
        }

        public static string PgMapping3DPlain_PSL2 {
            get {
                return ResourceManager.GetString("PgMapping3DPlain_PSL2", resourceCulture);
            }
        }

        public static string PgMapping3DPlain_PSL3 {
            get {
                return ResourceManager.GetString("PgMapping3DPlain_PSL3", resourceCulture);
            }
        }

        public static string PgMapping3DPlain_PSL4 {
            get {
                return ResourceManager.GetString("PgMapping3DPlain_PSL4", resourceCulture);
            }
        }

        public static string PgMapping3DPlain_PSL5 {
            get {
                return ResourceManager.GetString("PgMapping3DPlain_PSL5", resourceCulture);
            }
        }

        public static string PgMapping3DPlain_PSL6 {
            get {
                return ResourceManager.GetString("PgMapping3DPlain_PSL6", resourceCulture);
            }
        }
        
        public static string PgMappingFromAbove_DN {
            get {
                return ResourceManager.GetString("PgMappingFromAbove_DN", resourceCulture);
            }
        }
        
        public static string PgMappingImageBasedLightingMapping_DN {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_DN", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMapping_DN_CameraSpace {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_DN_CameraSpace", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMapping_DN_CameraSpaceRefl {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_DN_CameraSpaceRefl", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMapping_DN_ModelSpace {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_DN_ModelSpace", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMapping_DN_WorldSpace {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_DN_WorldSpace", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMapping_DN_WorldSpaceRefl {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_DN_WorldSpaceRefl", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMapping_PSL {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_PSL", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMapping_PSL2 {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_PSL2", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMapping_PSL3 {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_PSL3", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMapping_PSL4 {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_PSL4", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMapping_PSL5 {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMapping_PSL5", resourceCulture);
            }
        }
        
        public static string PgMappingImageBasedLightingMappingNoTransform_DN {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_DN", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMappingNoTransform_DN_CameraSpace {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_DN_CameraSpace", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMappingNoTransform_DN_CameraSpaceRefl {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_DN_CameraSpaceRefl", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMappingNoTransform_DN_ModelSpace {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_DN_ModelSpace", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMappingNoTransform_DN_WorldSpace {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_DN_WorldSpace", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMappingNoTransform_DN_WorldSpaceRefl {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_DN_WorldSpaceRefl", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMappingNoTransform_PSL {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_PSL", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMappingNoTransform_PSL2 {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_PSL2", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMappingNoTransform_PSL3 {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_PSL3", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMappingNoTransform_PSL4 {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_PSL4", resourceCulture);
            }
        }

        public static string PgMappingImageBasedLightingMappingNoTransform_PSL5 {
            get {
                return ResourceManager.GetString("PgMappingImageBasedLightingMappingNoTransform_PSL5", resourceCulture);
            }
        }
        
        public static string PgMappingNoTransform_DN {
            get {
                return ResourceManager.GetString("PgMappingNoTransform_DN", resourceCulture);
            }
        }
        
        public static string PgMappingNoTransform_PSL {
            get {
                return ResourceManager.GetString("PgMappingNoTransform_PSL", resourceCulture);
            }
        }

        public static string PgMappingNoTransform_PSL2 {
            get {
                return ResourceManager.GetString("PgMappingNoTransform_PSL2", resourceCulture);
            }
        }

        public static string PgMappingNoTransform_PSL3 {
            get {
                return ResourceManager.GetString("PgMappingNoTransform_PSL3", resourceCulture);
            }
        }

        public static string PgMappingNoTransform_PSL4 {
            get {
                return ResourceManager.GetString("PgMappingNoTransform_PSL4", resourceCulture);
            }
        }

        public static string PgMappingNoTransform_PSL5 {
            get {
                return ResourceManager.GetString("PgMappingNoTransform_PSL5", resourceCulture);
            }
        }

        public static string PgMappingNoTransform_PSL6 {
            get {
                return ResourceManager.GetString("PgMappingNoTransform_PSL6", resourceCulture);
            }
        }

        public static string PgMappingNoTransform_PSL7 {
            get {
                return ResourceManager.GetString("PgMappingNoTransform_PSL7", resourceCulture);
            }
        }

        public static string PgMappingNoTransform_PSL8 {
            get {
                return ResourceManager.GetString("PgMappingNoTransform_PSL8", resourceCulture);
            }
        }
        
        public static string PgMappingProjection_DN {
            get {
                return ResourceManager.GetString("PgMappingProjection_DN", resourceCulture);
            }
        }
        
        public static string PgMappingProperty_DN {
            get {
                return ResourceManager.GetString("PgMappingProperty_DN", resourceCulture);
            }
        }
        
        public static string PgMappingTriplanar_DN {
            get {
                return ResourceManager.GetString("PgMappingTriplanar_DN", resourceCulture);
            }
        }
        
        public static string PgMappingTriplanar_DN_ModelSpaceTri {
            get {
                return ResourceManager.GetString("PgMappingTriplanar_DN_ModelSpaceTri", resourceCulture);
            }
        }
        
        public static string PgMappingTriplanar_DN_WorldSpaceTri {
            get {
                return ResourceManager.GetString("PgMappingTriplanar_DN_WorldSpaceTri", resourceCulture);
            }
        }
        
        public static string PgMappingTriplanar_PSL {
            get {
                return ResourceManager.GetString("PgMappingTriplanar_PSL", resourceCulture);
            }
        }

        public static string PgMappingTriplanar_PSL2 {
            get {
                return ResourceManager.GetString("PgMappingTriplanar_PSL2", resourceCulture);
            }
        }
    }
}
