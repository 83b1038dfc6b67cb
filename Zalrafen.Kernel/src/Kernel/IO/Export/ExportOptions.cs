/*
 * Reads and writes export settings as XML: the steps to run before an export and the list of
 * include, exclude and auto filters that choose what gets exported. The settings load through
 * FromFile or FromStream and save through ToFile or ToStream, and all four share one serializer.
 * DoBeforeExport runs each Execute step in turn, asking the user first unless told not to.
 * UpdateFilters swaps in a new filter list but keeps the locked filters.
 */
namespace Zalrafen.Kernel.IO.Export
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Windows.Forms;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;


    [XmlRoot("export")]
    public class ExportOptions {
        private static XmlSerializer _xml;
        /// <summary>
        /// Built on first use and then reused by every load and save, since building an
        /// XmlSerializer is slow; nothing locks this first build.
        /// </summary>
        private static XmlSerializer XML {
            get {
                if (_xml == null)
                    _xml = new XmlSerializer(typeof(ExportOptions));
                return _xml;
            }
        }

        public static ExportOptions FromFile(string filename) {
            using (Stream S = File.OpenRead(filename)) {
                return FromStream(S);
            }
        }
        public static ExportOptions FromStream(Stream stream) {
            return XML.Deserialize(stream) as ExportOptions;
        }

        public static void ToFile(string filename, ExportOptions options) {
            using (Stream S = new FileStream(filename, FileMode.Create)) {
                ToStream(S, options);
            }
        }
        /// <summary>
        /// Writes indented XML with no XML declaration, and the empty prefix mapping keeps the xsi
        /// and xsd namespace attributes off the root element.
        /// </summary>
        public static void ToStream(Stream stream, ExportOptions options) {
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.OmitXmlDeclaration = true;
            xws.Indent = true;
            XmlSerializerNamespaces XLS = new XmlSerializerNamespaces();
            XLS.Add("", "");
            XML.Serialize(XmlWriter.Create(stream, xws), options, XLS);
        }

        [XmlArray("before_export")]
        [XmlArrayItem("execute", typeof(Execute))]
        public Execute[] BeforeExport {
            get;
            set;
        }

        /// <summary>
        /// The element name picks the subclass on load, so "include" becomes IncludeFilter,
        /// "exclude" becomes ExcludeFilter and "auto" becomes AutoFilter, and each filter keeps its
        /// type through a save.
        /// </summary>
        [XmlArray("filters")]
        [XmlArrayItem("include", typeof(IncludeFilter))]
        [XmlArrayItem("exclude", typeof(ExcludeFilter))]
        [XmlArrayItem("auto", typeof(AutoFilter))]
        public List<FilterBase> Filters {
            get;
            set;
        }

        /// <summary>
        /// BeforeExport stays null here, so DoBeforeExport does nothing for the default settings.
        /// </summary>
        public static ExportOptions GetDefault() {


            var O = new ExportOptions();

            O.Filters = new List<FilterBase>(new FilterBase[] { 
                new IncludeFilter() { Filter = "/Scenes", FilterType = FilterType.Directory }, 
                new IncludeFilter() { Filter = "/Repository", FilterType = FilterType.Directory }, 
                new IncludeFilter() { Filter = "/Documentation", FilterType = FilterType.Directory }, 

                new IncludeFilter() { Filter = "/*.vzp", FilterType = FilterType.File }, 
                new IncludeFilter() { Filter = "/preview.jpg", FilterType = FilterType.File },
                new IncludeFilter() { Filter = "/preview.png", FilterType = FilterType.File }
                
            });

            return O;
        }
        public void DoBeforeExport(bool noUI = false) {
            if(BeforeExport == null) return;
            // Steps run in array order, and each waits for its process to exit before the next one
            // starts.
            foreach (Execute E in BeforeExport)
                E.ExecuteProcess(noUI);
        }

        /// <summary>
        /// Locked filters stay first in their old order, then newFilters are added, so [A locked,
        /// B, C locked] plus [D] gives [A, C, D]; a null newFilters leaves only the locked filters.
        /// </summary>
        public void UpdateFilters(FilterBase[] newFilters)
        {
            // Save Locked Filters
            List<FilterBase> lockedFilters = new List<FilterBase>();

            if(Filters != null)
            {
                foreach(FilterBase filter in Filters)
                {
                    if(filter.Locked)
                    {
                        lockedFilters.Add(filter);
                    }
                }

                Filters.Clear();
            }

            Filters = lockedFilters;

            if(newFilters != null)
                Filters.AddRange(newFilters);
        }
    }

    public class Execute
    {
        [XmlAttribute("verb")]
        public string Verb { get; set; }

        [XmlAttribute("filename")]
        public string Filename { get; set; }

        [XmlText]
        public string Arguments { get; set; }


        [Localizable(false)]
        public void ExecuteProcess(bool noUI = false) {
            if(Filename == null)
                return;
            // When noUI is false, the process starts only if the user answers Yes.
            if (noUI || MessageBox.Show(string.Format("Do you want to {0}?", Verb), "Export", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes) {
                try {
                    var P = Arguments != null ? Process.Start(Filename, Arguments) : Process.Start(Filename);
                    P.WaitForExit();
                }
                catch (Exception E) {
                    // An error from starting or waiting on the process shows in a message box even
                    // when noUI is true.
                    MessageBox.Show(E.Message);
                }
            }
        }
    }
}
