/*
 * Finds, for each enum type, the field marked with InheritValueAttribute and caches its value so
 * later lookups skip reflection. A second cache records enum types whose marked field is also
 * non-browsable, so callers can ask for the value only when it may be shown. The other two methods
 * build on this lookup to test whether a type has such a value or whether a given value is it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Zalrafen.Kernel
{
    internal static class InheritValueManager
    {
        private static ConcurrentDictionary<Type, object> inheritValues = new ConcurrentDictionary<Type, object>();
        private static ConcurrentDictionary<Type, bool> hiddenInheritValues = new ConcurrentDictionary<Type, bool>();

        internal static object GetInheritValue(Type enumType, bool onlyIfBrowsable = false)
        {
            if (enumType == null || !enumType.IsEnum) return null;

            var val = inheritValues.GetOrAdd(enumType, t =>
            {
                // Search for the value with the [InheritValue] attribute.
                var flds = t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                foreach(var fld in flds)
                {
                    var attrIV = fld.GetCustomAttribute<InheritValueAttribute>();
                    if (attrIV != null)
                    {
                        var attrB = fld.GetCustomAttribute<BrowsableAttribute>();
                        if (attrB?.Browsable == false)
                            hiddenInheritValues[t] = true;
                        return fld.GetValue(null);
                    }
                }
                // Null is cached as well, so enums without the attribute are scanned only once.
                return null;
            });

            // The hidden flag is set only inside the factory above, so it must be read after
            // GetOrAdd has run.
            if (onlyIfBrowsable && hiddenInheritValues.ContainsKey(enumType))
                return null;

            return val;
        }

        internal static bool HasInheritValue(Type enumType)
        {
            return GetInheritValue(enumType) != null;
        }

        internal static bool IsInheritValue(object value)
        {
            return value != null && object.Equals(GetInheritValue(value.GetType()), value);
        }
    }
}
