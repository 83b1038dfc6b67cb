using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// The display names of the geometry property groups (DIM), under the names the geometry nodes
    /// read them by; the strings are PropertyGroups' "&lt;group&gt;_DN".
    /// </summary>
    internal static class Strings
    {
        internal static class PgCircle { internal static string DIM { get { return PropertyGroups.PgCircle_DN; } } }

        internal static class PgCone { internal static string DIM { get { return PropertyGroups.PgCone_DN; } } }

        internal static class PgGeometryProperty { internal static string DIM { get { return PropertyGroups.PgGeometryProperty_DN; } } }

        internal static class PgPrimitiveBase { internal static string DIM { get { return PropertyGroups.PgPrimitiveBase_DN; } } }

        internal static class PgTorus { internal static string DIM { get { return PropertyGroups.PgTorus_DN; } } }
    }
}
