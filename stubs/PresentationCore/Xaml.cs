// Stand-in for WPF's System.Windows.Markup.XamlWriter and XamlReader (PresentationFramework): object graphs written
// and read as XAML by System.Xaml's XamlServices.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xaml;
using System.Xml;

namespace System.Windows.Markup
{
    public static class XamlWriter
    {
        public static string Save(object obj) { var sw = new StringWriter(); Save(obj, sw); return sw.ToString(); }
        public static void Save(object obj, Stream stream) { using (var w = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true })) Save(obj, w); }
        public static void Save(object obj, TextWriter writer) { using (var w = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true })) Save(obj, w); }
        public static void Save(object obj, XmlWriter xmlWriter) { XamlServices.Save(new XamlXmlWriter(xmlWriter, new SchemaContext(obj.GetType().Assembly)), obj); }
    }

    public static class XamlReader
    {
        public static object Load(Stream stream) { return Load(XmlReader.Create(stream)); }
        public static object Load(XmlReader reader) { return XamlServices.Load(new XamlXmlReader(reader, new SchemaContext())); }
    }

    /// <summary>
    /// The schema context over the assemblies that the XAML needs: the written object's, and those that the read
    /// document names in its "clr-namespace:NS;assembly=NAME" namespaces. System.Xaml's default context reads every
    /// loaded assembly, and Mono's fails on WindowsBase's repeated XmlnsDefinitions.
    /// </summary>
    sealed class SchemaContext : XamlSchemaContext
    {
        public SchemaContext(params Assembly[] assemblies) : base(assemblies) { }

        protected override XamlType GetXamlType(string xamlNamespace, string name, params XamlType[] typeArguments)
        {
            XamlType type = base.GetXamlType(xamlNamespace, name, typeArguments);
            string[] parts = xamlNamespace.Split(';');
            if (type != null || parts.Length != 2 || !parts[0].StartsWith("clr-namespace:") || !parts[1].StartsWith("assembly=")) return type;
            Type t = Assembly.Load(parts[1].Substring("assembly=".Length)).GetType(parts[0].Substring("clr-namespace:".Length) + "." + name);
            return t == null ? null : GetXamlType(t);
        }

        readonly Dictionary<Type, XamlType> visibleTypes = new Dictionary<Type, XamlType>();

        /// <summary>As WPF's XamlWriter does, a type's properties marked DesignerSerializationVisibility.Hidden are not written.</summary>
        public override XamlType GetXamlType(Type type)
        {
            if (!type.GetProperties().Any(Hidden)) return base.GetXamlType(type);
            XamlType visible;
            if (!visibleTypes.TryGetValue(type, out visible)) visibleTypes[type] = visible = new VisibleMembersType(type, this);
            return visible;
        }

        static bool Hidden(PropertyInfo p)
        {
            var a = (DesignerSerializationVisibilityAttribute)Attribute.GetCustomAttribute(p, typeof(DesignerSerializationVisibilityAttribute));
            return a != null && a.Visibility == DesignerSerializationVisibility.Hidden;
        }

        sealed class VisibleMembersType : XamlType
        {
            public VisibleMembersType(Type type, XamlSchemaContext context) : base(type, context) { }

            protected override IEnumerable<XamlMember> LookupAllMembers()
            {
                return base.LookupAllMembers().Where(m => !(m.UnderlyingMember is PropertyInfo p && Hidden(p)));
            }
        }
    }
}
