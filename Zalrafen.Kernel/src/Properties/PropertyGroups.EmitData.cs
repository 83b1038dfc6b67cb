// PropertyGroups strings that the particle emitters' data groups (Kernel/Particles/PGEmitData*.cs) name
// and the other PropertyGroups parts lack; read from PropertyGroups.resx like the rest.
namespace Zalrafen.Kernel.MetaData {
    public partial class PropertyGroups {

        /// <summary>
        /// Like every accessor below, this reads the key spelled the same as the property from
        /// PropertyGroups.resx through the shared ResourceManager on each call. A key missing from
        /// the resources yields null, so a misspelt or deleted entry raises no exception here.
        /// </summary>
        public static string PgEmitDataAux_P_Aux_D {
            get {
                return ResourceManager.GetString("PgEmitDataAux_P_Aux_D", resourceCulture);
            }
        }

        public static string PgEmitDataAux_P_Aux_S {
            get {
                return ResourceManager.GetString("PgEmitDataAux_P_Aux_S", resourceCulture);
            }
        }

        /// <summary>
        /// Each arc property has one accessor ending in _D and one ending in _S. Each key is its
        /// own resource entry, so changing the text of one leaves the other as it was.
        /// </summary>
        public static string PgEmitDataPosArc_P_Axis_D {
            get {
                return ResourceManager.GetString("PgEmitDataPosArc_P_Axis_D", resourceCulture);
            }
        }

        public static string PgEmitDataPosArc_P_Axis_S {
            get {
                return ResourceManager.GetString("PgEmitDataPosArc_P_Axis_S", resourceCulture);
            }
        }

        public static string PgEmitDataPosArc_P_Curvature_D {
            get {
                return ResourceManager.GetString("PgEmitDataPosArc_P_Curvature_D", resourceCulture);
            }
        }

        public static string PgEmitDataPosArc_P_Curvature_S {
            get {
                return ResourceManager.GetString("PgEmitDataPosArc_P_Curvature_S", resourceCulture);
            }
        }

        public static string PgEmitDataPosArc_P_Max_D {
            get {
                return ResourceManager.GetString("PgEmitDataPosArc_P_Max_D", resourceCulture);
            }
        }

        public static string PgEmitDataPosArc_P_Max_S {
            get {
                return ResourceManager.GetString("PgEmitDataPosArc_P_Max_S", resourceCulture);
            }
        }

        public static string PgEmitDataPosArc_P_Min_D {
            get {
                return ResourceManager.GetString("PgEmitDataPosArc_P_Min_D", resourceCulture);
            }
        }

        public static string PgEmitDataPosArc_P_Min_S {
            get {
                return ResourceManager.GetString("PgEmitDataPosArc_P_Min_S", resourceCulture);
            }
        }

        /// <summary>
        /// The range keys end in _SG1 and _SG rather than _S. The accessor must keep that exact
        /// spelling, because GetString matches the key by name and, by default, with case.
        /// </summary>
        public static string PgEmitDataPosRange_P_Axis_D {
            get {
                return ResourceManager.GetString("PgEmitDataPosRange_P_Axis_D", resourceCulture);
            }
        }

        public static string PgEmitDataPosRange_P_Axis_SG1 {
            get {
                return ResourceManager.GetString("PgEmitDataPosRange_P_Axis_SG1", resourceCulture);
            }
        }

        public static string PgEmitDataPosRange_P_Max_D {
            get {
                return ResourceManager.GetString("PgEmitDataPosRange_P_Max_D", resourceCulture);
            }
        }

        public static string PgEmitDataPosRange_P_Max_SG {
            get {
                return ResourceManager.GetString("PgEmitDataPosRange_P_Max_SG", resourceCulture);
            }
        }

        public static string PgEmitDataPosRange_P_Min_D {
            get {
                return ResourceManager.GetString("PgEmitDataPosRange_P_Min_D", resourceCulture);
            }
        }

        /// <summary>
        /// Min and Max of the range share the _SG ending while the axis uses _SG1. They are
        /// separate resource entries, and none of them can be read through another's key.
        /// </summary>
        public static string PgEmitDataPosRange_P_Min_SG {
            get {
                return ResourceManager.GetString("PgEmitDataPosRange_P_Min_SG", resourceCulture);
            }
        }

        /// <summary>
        /// The single-position group has its own axis pair of keys, separate from the arc group's.
        /// Its texts in PropertyGroups.resx are edited independently of the arc group's.
        /// </summary>
        public static string PgEmitDataPosSingle_P_Axis_D {
            get {
                return ResourceManager.GetString("PgEmitDataPosSingle_P_Axis_D", resourceCulture);
            }
        }

        public static string PgEmitDataPosSingle_P_Axis_S {
            get {
                return ResourceManager.GetString("PgEmitDataPosSingle_P_Axis_S", resourceCulture);
            }
        }
    }
}
