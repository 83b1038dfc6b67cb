/*
 * Maps a value type to the TypeConverter class used to display it and hands out converter
 * instances for those types. Register adds a mapping and rejects a second mapping for the same
 * type; the static constructor registers three built-in mappings. Create builds a new converter on
 * every call, while Get builds one the first time and then returns the cached instance. The
 * TryGetTypeConverters overloads instead read converter type names from a
 * CustomStringConverterAttribute.
 */
using System;
using System.Linq;
using SlimDX;
using Zalrafen.Kernel.CModel;
using TypeConverter = System.ComponentModel.TypeConverter;
using System.ComponentModel;
using Zalrafen.Kernel.Nodes.Material;
using System.Collections.Concurrent;

namespace Zalrafen.Kernel.CModel
{
    public static class DisplayTypeConverter
    {
        /// <summary>
        /// The first dictionary holds registered converter classes keyed by value type; the second
        /// holds the instances Get has created, one per type.
        /// </summary>
        private static ConcurrentDictionary<Type, Type> typeConverterTypes = new ConcurrentDictionary<Type, Type>();
        private static ConcurrentDictionary<Type, TypeConverter> typeConverters = new ConcurrentDictionary<Type, TypeConverter>();

        static DisplayTypeConverter()
        {
            Register<Matrix, MatrixDisplayTypeConverter>();
            Register<Uri, UriExTypeConverter>();
            Register<ComponentFunction, ComponentFunctionDisplayTypeConverter>();
        }

        public static void Register<T, TC>()
            where TC : TypeConverter

        {
            // The update delegate runs only when the key already exists, so registering a second
            // converter for the same T throws ArgumentException instead of replacing the first.
            typeConverterTypes.AddOrUpdate(typeof(T), typeof(TC), (t, tc) =>
            {
                throw new ArgumentException("duplicate registration of DisplayTypeDescriptor for type " + t.Name, "T");
            });
        }

        public static TypeConverter Create<T>()
        {
            return Create(typeof(T));
        }

        public static TypeConverter Create(Type t)
        {
            Type tc;
            if (typeConverterTypes.TryGetValue(t, out tc))
            {
                // The registered type needs a public parameterless constructor; each call returns
                // a new instance.
                return (TypeConverter)Activator.CreateInstance(tc);
            }

            return null;
        }

        public static TypeConverter Get<T>(TypeConverter defaultTC)
        {
            return Get(typeof(T), defaultTC);
        }

        /// <summary>
        /// defaultTC is returned for unregistered types but is never cached, so different callers
        /// can pass different defaults for the same type.
        /// </summary>
        public static TypeConverter Get(Type t, TypeConverter defaultTC)
        {
            TypeConverter tc;
            if (typeConverters.TryGetValue(t, out tc)) return tc;

            tc = Create(t);
            if (tc != null)
            {
				typeConverters.AddOrUpdate(t, tc, (_t, _tc) => { throw new Exception(); });
            }

            return tc ?? defaultTC;
        }

        public static bool TryGetTypeConverters(AttributeCollection attributes, ref TypeConverter displayTC, ref TypeConverter editTC)
        {
            // Only the first CustomStringConverterAttribute counts. A null collection, or one
            // without that attribute, passes null, which returns false and leaves both refs
            // untouched.
            return TryGetTypeConverters(attributes?.OfType<CustomStringConverterAttribute>().FirstOrDefault(), ref displayTC, ref editTC);
        }

        /// <summary>
        /// Each ref is overwritten only when its type name is set, and Type.GetType with
        /// throwOnError true throws for a name it cannot resolve. The result is true whenever the
        /// attribute exists, even if both names are null.
        /// </summary>
        public static bool TryGetTypeConverters(CustomStringConverterAttribute ctc, ref TypeConverter displayTC, ref TypeConverter editTC)
        {
            Type t = null;
            if (ctc?.ForDisplay != null)
            {
                t = System.Type.GetType(ctc?.ForDisplay, true);
                if (t != null)
                {
                    displayTC = (TypeConverter)Activator.CreateInstance(t);
                }
            }
            if (ctc?.ForEdit != null)
            {
                t = System.Type.GetType(ctc?.ForEdit, true);
                if (t != null)
                {
                    editTC = (TypeConverter)Activator.CreateInstance(t);
                }
            }
            return ctc != null;
        }
    }
}
