// Stand-in for WPF's System.Windows.Markup.XamlWriter and XamlReader (PresentationFramework): object graphs written
// and read as XAML by System.Xaml's XamlServices.
using System.IO;
using System.Xaml;
using System.Xml;

namespace System.Windows.Markup
{
    public static class XamlWriter
    {
        public static string Save(object obj) { return XamlServices.Save(obj); }
        public static void Save(object obj, Stream stream) { using (var w = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true })) XamlServices.Save(w, obj); }
        public static void Save(object obj, TextWriter writer) { XamlServices.Save(writer, obj); }
        public static void Save(object obj, XmlWriter xmlWriter) { XamlServices.Save(xmlWriter, obj); }
    }

    public static class XamlReader
    {
        public static object Load(Stream stream) { return XamlServices.Load(stream); }
        public static object Load(XmlReader reader) { return XamlServices.Load(reader); }
        public static object Parse(string xamlText) { return XamlServices.Parse(xamlText); }
    }
}
