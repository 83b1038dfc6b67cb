/*
 * Holds a project's settings as one root object made of nested section classes, most deriving from
 * CFG_Base, each able to copy values from another instance of its own type, hand out a shared
 * DEFAULT, and write itself through the custom ISerializer. ProjectConfig reaches disk in two
 * forms: a versioned binary stream through VBinaryFormatter (Save, Load, Serialize, Deserialize)
 * and XML through XmlSerializer (SaveXml, LoadXml), where the ShouldSerialize methods and
 * IsOverrideConfig decide which sections the XML carries. Clone, CopyFrom and Reset create,
 * overwrite or restore the sections one by one, and the IConfiguration2 members let an editor hide
 * pages and roll sections back to the Original snapshot. In every binary Serialize and Deserialize
 * pair, fields must be read in the order they were written, and a version byte comes first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using Zalrafen.Kernel.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Xml.Schema;
using Zalrafen.Kernel.Gfx;
using System.Xml.Linq;
using System.Xml;
using System.Runtime.Serialization;
using System.Windows.Markup;
using Zalrafen.Fonts;

namespace Zalrafen.Kernel.Sys
{
    [MetaData("ProjectProperties")]
    public class ProjectConfig : IConfiguration2, ICloneable, IVSerializable, IDeserializationCallback
    {
        /// <summary>
        /// Backing field for IsOverrideConfig; false by default, so a new config writes every
        /// section its ShouldSerialize method allows.
        /// </summary>
        bool isOverrideConfig = false;

        /// <summary>
        /// When true, XmlSerializer skips every section whose ShouldSerialize method returns
        /// !IsOverrideConfig (General, Description, ProjectData, AssetHandling, ProjectLicense,
        /// SystemLock, Fonts and Layout), while Emojis, Gestures, Format and Logo are still
        /// written; XmlIgnore keeps the flag itself out of the XML.
        /// </summary>
        [XmlIgnore]
        public bool IsOverrideConfig { get => isOverrideConfig; set => isOverrideConfig = value; }

        #region Configuration Data
        /// <summary>
        /// Plain get and set over cfgGenral; Clone, CopyFrom and Serialize dereference the field
        /// without a check, so it must not be set to null.
        /// </summary>
        [XmlElement("General")]
        public CFG_General General
        {
            get { return cfgGenral; }
            set { cfgGenral = value; }
        }
        /// <summary>
        /// XmlSerializer finds a public bool method named ShouldSerialize plus the property name
        /// and omits the element when it returns false; the same pattern recurs for the sections
        /// below, so renaming a property means renaming its method too.
        /// </summary>
        public bool ShouldSerializeGeneral()
        {
            return !IsOverrideConfig;
        }
        private CFG_General cfgGenral;

        [XmlElement("Description")]
        public CFG_Description Description
        {
            get { return cfgDescription; }
            set { cfgDescription = value; }
        }
        public bool ShouldSerializeDescription()
        {
            return !IsOverrideConfig;
        }
        private CFG_Description cfgDescription;

        [XmlElement("ProjectData")]
        public CFG_ProjectData ProjectData
        {
            get { return cfgProjectData; }
            set { cfgProjectData = value; }
        }
        public bool ShouldSerializeProjectData()
        {
            return !IsOverrideConfig;
        }
        private CFG_ProjectData cfgProjectData;

        [XmlElement("AssetHandling")]
        public CFG_AssetHandling AssetHandling
        {
            get { return cfgAssetHandling; }
            set { cfgAssetHandling = value; }
        }
        public bool ShouldSerializeAssetHandling()
        {
            return !IsOverrideConfig;
        }
        private CFG_AssetHandling cfgAssetHandling;

        [XmlElement("ProjectLicense")]
        public CFG_ProjectLicense ProjectLicense
        {
            get { return cfgProjectLicense; }
            set { cfgProjectLicense = value; }
        }
        public bool ShouldSerializeProjectLicense()
        {
            return !IsOverrideConfig;
        }
        private CFG_ProjectLicense cfgProjectLicense;

        [XmlElement("SystemLock")]
        public CFG_SystemLock SystemLock
        {
            get { return cfgSystemLock; }
            set { cfgSystemLock = value; }
        }
        public bool ShouldSerializeSystemLock()
        {
            return !IsOverrideConfig;
        }
        private CFG_SystemLock cfgSystemLock;

        /// <summary>
        /// Culture is kept out of XML and hidden from property grids, but the binary stream still
        /// carries it as the fourth section written by Serialize.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public CFG_Culture Culture
        {
            get { return cfgCulture; }
            set { cfgCulture = value; }
        }
        private CFG_Culture cfgCulture;

        /// <summary>The project's hardware profile as the Presenter picks it at start; not stored with the project.</summary>
        [XmlIgnore, Browsable(false)]
        public CFG_Profile Profile { get; } = new CFG_Profile();

        /// <summary>
        /// Fonts go into XML only for a non-override config; the binary stream always carries them
        /// as its fifth section.
        /// </summary>
        [XmlElement("Fonts")]
        public CFG_Fonts Fonts
        {
            get { return cfgFonts; }
            set { cfgFonts = value; }
        }
        public bool ShouldSerializeFonts()
        {
            return !IsOverrideConfig;
        }
        private CFG_Fonts cfgFonts;

        [XmlElement("Emojis")]
        public CFG_Emojis Emojis
        {
            get { return cfgEmojis; }
            set { cfgEmojis = value; }
        }
        /// <summary>
        /// Emojis are written to XML even for an override config; the binary stream does not carry
        /// them, so a binary load leaves the default that Reset put there.
        /// </summary>
        public bool ShouldSerializeEmojis()
        {
            return true;
        }
        private CFG_Emojis cfgEmojis;

        [XmlElement("Gestures")]
        public CFG_Gestures Gestures
        {
            get { return cfgGestures; }
            set { cfgGestures = value; }
        }
        /// <summary>
        /// Gestures are always written to XML and are also part of the binary stream.
        /// </summary>
        public bool ShouldSerializeGestures()
        {
            return true;
        }
        private CFG_Gestures cfgGestures;

        /// <summary>
        /// With no ShouldSerialize method, XmlSerializer writes CustomData only when it is not
        /// null; Reset leaves it null, so it appears only after an XML load that held it or an
        /// explicit assignment.
        /// </summary>
        [XmlElement("CustomData")]
        public CFG_CustomData CustomData
        {
            get { return customData; }
            set { customData = value; }
        }
        private CFG_CustomData customData;

        /// <summary>
        /// Same null rule as CustomData: Reset clears it, XML omits it while null, and Clone copies
        /// it only when present.
        /// </summary>
        [XmlElement("Templates")]
        public CFG_Templates Templates
        {
            get { return cfgTemplates; }
            set { cfgTemplates = value; }
        }
        private CFG_Templates cfgTemplates;

        /// <summary>
        /// ShouldSerializeDeviceConfig returns false, so XmlSerializer never writes this element,
        /// yet LoadXml still assigns it when a file contains it; the binary stream stores it as its
        /// third section.
        /// </summary>
        [XmlElement("Direct3D"), Browsable(false)]
        public DevCfg DeviceConfig
        {
            get { return ___cfgDeviceConig; }
            set { ___cfgDeviceConig = value; }
        }
        public bool ShouldSerializeDeviceConfig()
        {
            return false;
        }
        /// <summary>
        /// The device config is the source that Format is rebuilt from, both in the Format getter
        /// and in OnDeserialization.
        /// </summary>
        private DevCfg ___cfgDeviceConig;

        [XmlElement("Format")]
        public CFG_Format Format
        {
            // Lazily creates Format from the device config when the field is null, taking its
            // width and height, or 1920x1080 when the device config is null as well; the created
            // instance is kept, so later device config changes do not reach it.
            get => cfgFormat ?? (cfgFormat = new CFG_Format(___cfgDeviceConig));
            set { cfgFormat = value; }
        }
        public bool ShouldSerializeFormat()
        {
            return true;
        }

        private CFG_Format cfgFormat;

        [XmlElement("Logo")]
        public CFG_Logo Logo
        {
            // A null Logo field is replaced on first read by a fresh CFG_Logo carrying its
            // constructor defaults, so callers never receive null.
            get { return cfgLogo ?? (cfgLogo = new CFG_Logo()); }
            set { cfgLogo = value; }
        }
        public bool ShouldSerializeLogo()
        {
            return true;
        }

        private CFG_Logo cfgLogo;

        /// <summary>
        /// The property named Layout maps to the element "Layouts"; inside it, the list items of
        /// CFG_AdvLayout appear as repeated "Layout" children.
        /// </summary>
        [XmlElement("Layouts")]
        public CFG_AdvLayout Layout
        {
            get { return cfgAdvLayout; }
            set { cfgAdvLayout = value; }
        }
        public bool ShouldSerializeLayout()
        {
            return !IsOverrideConfig;
        }
        private CFG_AdvLayout cfgAdvLayout;

        /// <summary>
        /// Window and Process are excluded from XML and hidden from grids; only the binary stream
        /// stores them.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public CFG_Window Window
        {
            get { return cfgWindow; }
            set { cfgWindow = value; }
        }
        private CFG_Window cfgWindow;

        [XmlIgnore, Browsable(false)]
        public CFG_Process Process
        {
            get { return cfgProcess; }
            set { cfgProcess = value; }
        }
        private CFG_Process cfgProcess;

        #endregion
        #region CTor, Methods, etc.

        /// <summary>
        /// Parameterless constructor that XmlSerializer and Clone depend on; it gives the project
        /// an empty name.
        /// </summary>
        public ProjectConfig() : this("") { }
        public ProjectConfig(string name)
        {
            // Reset first fills every section with DEFAULT clones and nulls CustomData and
            // Templates; the assignments below then replace each section with a freshly built
            // instance, so of Reset's work only those two nulls remain, and CFG_General's
            // constructor gives each new config its own ProjectGUID.
            Reset();
            cfgGenral = new CFG_General() { Name = name, };
            cfgDescription = new CFG_Description();
            cfgProjectData = new CFG_ProjectData();
            cfgAssetHandling = new CFG_AssetHandling();
            cfgProjectLicense = new CFG_ProjectLicense();
            cfgSystemLock = new CFG_SystemLock();
            ___cfgDeviceConig = new DevCfg();
            cfgFormat = new CFG_Format();
            cfgLogo = new CFG_Logo();
            // Built with true, so a new config has IntersectHighLevelLayerFirst set, matching
            // CFG_Gestures.DEFAULT; the parameterless constructor would leave it false.
            cfgGestures = new CFG_Gestures(true);
            cfgCulture = new CFG_Culture();
            cfgFonts = new CFG_Fonts();
            cfgEmojis = new CFG_Emojis();
            cfgAdvLayout = new CFG_AdvLayout();
            cfgWindow = new CFG_Window();
            cfgProcess = new CFG_Process();
        }

        /// <summary>
        /// File.Create truncates an existing file; the formatter, created with the same "Project"
        /// tag that Load uses, calls back into Serialize, and the using block closes the stream
        /// even when writing throws.
        /// </summary>
        public void Save(string filename)
        {
            using (Stream file = File.Create(filename))
            {
                VBinaryFormatter fmt = new VBinaryFormatter("Project");
                fmt.Serialize(file, this);
            }
        }
        public void SaveXml(string filename)
        {
            using (StreamWriter file = File.CreateText(filename))
            {
                // Indented output with no leading XML declaration line.
                System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings
                {
                    Indent = true,
                    OmitXmlDeclaration = true
                };
                using (var writer = System.Xml.XmlWriter.Create(file, settings))
                {
                    // Mapping the empty prefix to the empty namespace stops XmlSerializer from
                    // adding its xsi and xsd namespace declarations to the root element.
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    ns.Add("", "");
                    // XmlSerializer honours the ShouldSerialize methods while writing, so
                    // IsOverrideConfig must be set before this call to get the reduced form.
                    XmlSerializer serializer = new XmlSerializer(typeof(ProjectConfig));
                    serializer.Serialize(writer, this, ns);
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// The "Project" tag must match the one Save uses; because of the "as" cast, a stream whose
        /// root object is another type yields null rather than an exception, while read errors
        /// still propagate.
        /// </summary>
        public static ProjectConfig Load(string filename)
        {
            using (Stream file = File.OpenRead(filename))
            {
                VBinaryFormatter fmt = new VBinaryFormatter("Project");
                return fmt.Deserialize(file) as ProjectConfig;
            }
        }

        /// <summary>
        /// XmlSerializer first builds the config through the parameterless constructor and then
        /// assigns each element it finds, so sections missing from the file keep their constructor
        /// defaults; the "as" cast returns null only when the root is not a ProjectConfig.
        /// </summary>
        public static ProjectConfig LoadXml(string filename)
        {
            using (Stream file = File.OpenRead(filename))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ProjectConfig));
                return serializer.Deserialize(file) as ProjectConfig;
            }
        }

        /// <summary>
        /// The explicit ICloneable member forwards to the typed Clone, so both return the same deep
        /// copy.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Overwrites this config section by section, each section copying into its existing
        /// instance instead of being replaced, so code holding one of this config's section objects
        /// sees the new values. When config is not a ProjectConfig, o is null, every section
        /// receives null, and PropertiesToShow and Original are cleared. Profile, CustomData,
        /// Templates and IsOverrideConfig are left as they were.
        /// </summary>
        public void CopyFrom(IConfiguration config)
        {
            var o = config as ProjectConfig;
            this.cfgGenral.CopyFrom(o?.cfgGenral);
            this.cfgDescription.CopyFrom(o?.cfgDescription);
            this.cfgProjectData.CopyFrom(o?.cfgProjectData);
            this.cfgAssetHandling.CopyFrom(o?.cfgAssetHandling);
            this.cfgProjectLicense.CopyFrom(o?.cfgProjectLicense);
            this.cfgSystemLock.CopyFrom(o?.cfgSystemLock);
            this.cfgCulture.CopyFrom(o?.cfgCulture);
            this.cfgFonts.CopyFrom(o?.cfgFonts);
            this.cfgEmojis.CopyFrom(o?.cfgEmojis);
            this.___cfgDeviceConig.CopyFrom(o?.___cfgDeviceConig);
            this.cfgFormat.CopyFrom(o?.cfgFormat);
            this.cfgLogo.CopyFrom(o?.cfgLogo);
            this.cfgGestures.CopyFrom(o?.cfgGestures);
            this.cfgAdvLayout.CopyFrom(o?.cfgAdvLayout);
            this.cfgWindow.CopyFrom(o?.cfgWindow);
            this.cfgProcess.CopyFrom(o?.cfgProcess);
            // Both values are shared references; the PropertiesToShow array and the Original
            // snapshot are not duplicated.
            this.PropertiesToShow = o?.PropertiesToShow;
            this.Original = o?.Original;
        }

        /// <summary>
        /// Each section gets its own clone of its static DEFAULT, so editing this config never
        /// changes the shared defaults; Window and Process are built with new instead. Profile and
        /// IsOverrideConfig are not touched.
        /// </summary>
        public void Reset()
        {
            this.cfgGenral = (CFG_General)CFG_General.DEFAULT.Clone();
            this.cfgDescription = (CFG_Description)CFG_Description.DEFAULT.Clone();
            this.cfgProjectData = (CFG_ProjectData)CFG_ProjectData.DEFAULT.Clone();
            this.cfgAssetHandling = (CFG_AssetHandling)CFG_AssetHandling.DEFAULT.Clone();
            this.cfgProjectLicense = (CFG_ProjectLicense)CFG_ProjectLicense.DEFAULT.Clone();
            this.cfgSystemLock = (CFG_SystemLock)CFG_SystemLock.DEFAULT.Clone();
            this.cfgCulture = (CFG_Culture)CFG_Culture.DEFAULT.Clone();
            this.cfgFonts = (CFG_Fonts)CFG_Fonts.DEFAULT.Clone();
            this.cfgEmojis = (CFG_Emojis)CFG_Emojis.DEFAULT.Clone();
            this.___cfgDeviceConig = (DevCfg)DevCfg.DEFAULT.Clone();
            this.cfgFormat = (CFG_Format)CFG_Format.DEFAULT.Clone();
            this.cfgLogo = (CFG_Logo)CFG_Logo.DEFAULT.Clone();
            this.cfgGestures = (CFG_Gestures)CFG_Gestures.DEFAULT.Clone();
            this.cfgAdvLayout = (CFG_AdvLayout)CFG_AdvLayout.DEFAULT.Clone();
            this.cfgWindow = new CFG_Window();
            this.cfgProcess = new CFG_Process();
            this.customData = null;
            this.cfgTemplates = null;
        }

        /// <summary>
        /// Deep copy built by cloning every section into a new ProjectConfig; fields not assigned
        /// below keep the new object's constructor values, so the copy has its own Profile and
        /// IsOverrideConfig false.
        /// </summary>
        public IConfiguration Clone()
        {
            var pc = new ProjectConfig();
            pc.cfgGenral = (CFG_General)this.cfgGenral.Clone();
            pc.cfgDescription = (CFG_Description)this.cfgDescription.Clone();
            pc.cfgProjectData = (CFG_ProjectData)this.cfgProjectData.Clone();
            pc.cfgAssetHandling = (CFG_AssetHandling)this.cfgAssetHandling.Clone();
            pc.cfgProjectLicense = (CFG_ProjectLicense)this.cfgProjectLicense.Clone();
            pc.cfgSystemLock = (CFG_SystemLock)this.cfgSystemLock.Clone();
            pc.cfgCulture = (CFG_Culture)this.cfgCulture.Clone();
            pc.cfgFonts = (CFG_Fonts)this.cfgFonts.Clone();
            pc.cfgEmojis = (CFG_Emojis)this.cfgEmojis.Clone();
            pc.___cfgDeviceConig = (DevCfg)this.___cfgDeviceConig.Clone();
            pc.cfgFormat = (CFG_Format)this.cfgFormat.Clone();
            pc.cfgLogo = (CFG_Logo)this.cfgLogo.Clone();
            pc.cfgGestures = (CFG_Gestures)this.cfgGestures.Clone();
            pc.cfgAdvLayout = (CFG_AdvLayout)this.cfgAdvLayout.Clone();
            pc.cfgWindow = (CFG_Window)this.cfgWindow.Clone();
            pc.cfgProcess = (CFG_Process)this.cfgProcess.Clone();
            // CustomData and Templates are cloned only when present; otherwise the copy keeps the
            // null set by its constructor's Reset.
            if (this.CustomData != null)
                pc.CustomData = this.CustomData.Clone();
            if (this.cfgTemplates != null)
                pc.cfgTemplates = this.cfgTemplates.Clone();
            // The copy shares the same PropertiesToShow array and Original object as this config.
            pc.PropertiesToShow = PropertiesToShow;
            pc.Original = Original;
            return pc;
        }

        /// <summary>
        /// Written at the head of the binary stream and checked by ReadVersion in Deserialize; any
        /// change to the order or set of sections below has to go together with this number.
        /// </summary>
        private const byte VERSION = 8;

        /// <summary>
        /// Writes eleven sections in a fixed order that Deserialize reads back one for one, so
        /// adding, removing or moving a Write needs the same change there. ProjectData,
        /// AssetHandling, Emojis, Format, Logo, CustomData and Templates are not part of this
        /// stream.
        /// </summary>
        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(ProjectConfig.VERSION);
            serializer.Write(cfgGenral);
            serializer.Write(cfgDescription);
            serializer.Write(___cfgDeviceConig);
            serializer.Write(cfgCulture);
            serializer.Write(cfgFonts);
            serializer.Write(cfgAdvLayout);
            serializer.Write(cfgWindow);
            serializer.Write(cfgProcess);
            serializer.Write(cfgGestures);
            serializer.Write(cfgProjectLicense);
            serializer.Write(cfgSystemLock);
        }
        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            // read version
            deserializer.ReadVersion(ProjectConfig.VERSION);
            // Reset runs before any read, so sections absent from the stream (Emojis, Format,
            // Logo) hold default clones and CustomData and Templates become null, rather than
            // keeping values from this object's earlier state.
            this.Reset();

            // general config
            cfgGenral = (CFG_General)deserializer.ReadObject();
            cfgDescription = (CFG_Description)deserializer.ReadObject();
            ___cfgDeviceConig = (DevCfg)deserializer.ReadObject();
            cfgCulture = (CFG_Culture)deserializer.ReadObject();
            cfgFonts = (CFG_Fonts)deserializer.ReadObject();
            cfgAdvLayout = (CFG_AdvLayout)deserializer.ReadObject();
            cfgWindow = (CFG_Window)deserializer.ReadObject();
            cfgProcess = (CFG_Process)deserializer.ReadObject();
            cfgGestures = (CFG_Gestures)deserializer.ReadObject();
            cfgProjectLicense = (CFG_ProjectLicense)deserializer.ReadObject();
            cfgSystemLock = (CFG_SystemLock)deserializer.ReadObject();
            // ProjectData and AssetHandling are not in the stream, so they receive fresh default
            // clones here.
            cfgProjectData = (CFG_ProjectData)CFG_ProjectData.DEFAULT.Clone();
            cfgAssetHandling = (CFG_AssetHandling)CFG_AssetHandling.DEFAULT.Clone();
        }

        /// <summary>
        /// Runs once deserialization has finished; it replaces the default Format that Reset left
        /// with one built from the device config just read, so width and height follow that config.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            this.cfgFormat = new CFG_Format(___cfgDeviceConig);
        }

        /// <summary>
        /// Names of the properties whose editor pages are shown; null means every page. Kept out of
        /// XML.
        /// </summary>
        [XmlIgnore]
        public string[] PropertiesToShow { get; set; }
        /// <summary>
        /// Snapshot that IConfiguration2.Reset copies values back from; null disables resetting.
        /// Kept out of XML.
        /// </summary>
        [XmlIgnore]
        public ProjectConfig Original { get; set; }
        /// <summary>
        /// True when PropertiesToShow is null or contains propertyName by exact, case-sensitive
        /// string equality. Example: with {"General", "Fonts"}, "Fonts" gives true and "Logo" gives
        /// false.
        /// </summary>
        bool IConfiguration2.ShowPage(string propertyName)
        {
            if (PropertiesToShow != null)
            {
                if (Array.IndexOf(PropertiesToShow, propertyName) < 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false without an Original. A null propertyName copies the whole Original back
        /// through CopyFrom; otherwise only the named section is copied, and only when both values
        /// are IConfiguration, so "CustomData", "IsOverrideConfig" or an unknown name return false.
        /// </summary>
        bool IConfiguration2.Reset(string propertyName)
        {
            if (Original == null)
                return false;

            if (propertyName == null)
            {
                this.CopyFrom(Original);
                return true;
            }
            else
            {
                // Type.GetProperty with just a name matches public instance or static properties,
                // case-sensitively; a null result means no such property.
                var prop = typeof(ProjectConfig).GetProperty(propertyName);
                if (prop == null)
                    return false;

                var cfg = prop.GetValue(this, null) as IConfiguration;
                var ocfg = prop.GetValue(Original, null) as IConfiguration;
                if (cfg == null || ocfg == null)
                    return false;
                cfg.CopyFrom(ocfg);
                return true;
            }
        }

        /// <summary>
        /// Per-serial access values 0, 1 and 2, where DesRT is written as 0 | 1 and so equals 1;
        /// ValidateSerials in CFG_SystemLock assigns only DesRT or RT.
        /// </summary>
        [Flags]
        public enum SysLockAccess
        {
            DesOnly = 0,
            DesRT = 0 | 1,
            RT = 2,
        }

        #region Config Sections
        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_CommonProperties", 100, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_General", 10, "Zalrafen.Designer.CP_ProjectInfo, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_General : CFG_Base
        {
            [XmlElement("Name")]
            public string Name { get; set; }

            [XmlElement("Author")]
            public string Author { get; set; }

            [XmlElement("Copyright")]
            public string Copyright { get; set; }

            [XmlElement("Category")]
            public string Category { get; set; }

            /// <summary>
            /// XML form of Icon: the getter encodes the image as PNG and returns Base64 text, or
            /// null when there is no icon, in which case XmlSerializer omits the element.
            /// </summary>
            [XmlElement("Icon")]
            public string IconBase64
            {
                get
                {
                    if (this.Icon == null)
                        return null;
                    using (var ms = new MemoryStream())
                    {
                        // The image is always re-encoded as PNG, whatever format it was loaded
                        // from.
                        this.Icon.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        ms.Position = 0;
                        return Convert.ToBase64String(ms.GetBuffer());
                    }
                }
                // A null value clears the icon; invalid Base64 or image data throws inside the try
                // and is swallowed, leaving Icon as it was.
                set
                {
                    if (value == null)
                    {
                        this.Icon = null;
                        return;
                    }

                    try
                    {
                        using (var ms = new MemoryStream(Convert.FromBase64String(value)))
                        using (var img = System.Drawing.Image.FromStream(ms))
                        {
                            // Copying into a new Bitmap detaches the image from the MemoryStream,
                            // which an image from Image.FromStream needs to stay open, so both the
                            // stream and the temporary image can be disposed here.
                            this.Icon = new System.Drawing.Bitmap(img);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            [XmlIgnore]
            public System.Drawing.Image Icon;

            [XmlIgnore]
            public Guid ProjectGUID { get; set; }

            /// <summary>
            /// Strings start empty rather than null, and each instance, DEFAULT included, gets its
            /// own new GUID.
            /// </summary>
            public CFG_General()
            {
                this.Name = "";
                this.Author = "";
                this.Copyright = "";
                this.Category = "";
                this.ProjectGUID = Guid.NewGuid();
            }

            /// <summary>
            /// Shared default; Reset clones it instead of using it directly.
            /// </summary>
            public static readonly CFG_General DEFAULT = new CFG_General();

            /// <summary>
            /// Returns a copy of DEFAULT with a fresh GUID, so a section reset to defaults never
            /// carries DEFAULT's GUID.
            /// </summary>
            protected override IConfiguration GetDefault()
            {
                var c = new CFG_General();
                c.CopyFrom(DEFAULT);
                c.ProjectGUID = Guid.NewGuid();
                return c;
            }

            protected override void CopyValues(IConfiguration config)
            {
                // The direct cast throws InvalidCastException for any other section type; Icon is
                // copied by reference, so both sections then share one Image object, and
                // ProjectGUID is copied too.
                CFG_General c = (CFG_General)config;
                this.Name = c.Name;
                this.Author = c.Author;
                this.Copyright = c.Copyright;
                this.Category = c.Category;
                this.Icon = c.Icon;
                this.ProjectGUID = c.ProjectGUID;
            }

            /// <summary>
            /// Version 2, then the four strings, the icon object and reserved padding sized by 64;
            /// Deserialize reads the same items in the same order and must skip the same padding
            /// size.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte version = 2;
                serializer.WriteVersion(version);
                serializer.Write(Name);
                serializer.Write(Author);
                serializer.Write(Copyright);
                serializer.Write(Category);
                serializer.Write(Icon);
                serializer.WritePadding(version, 64);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                const byte version = 2;
                deserializer.ReadVersion(version);
                Name = deserializer.ReadString();
                Author = deserializer.ReadString();
                Copyright = deserializer.ReadString();
                Category = deserializer.ReadString();
                Icon = (System.Drawing.Image)deserializer.ReadObject();
                byte skipped = deserializer.SkipPadding(64);
            }
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_CommonProperties", 100, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Description", 20, "Zalrafen.Designer.CP_ProjectDesc, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_Description : CFG_Base
        {
            /// <summary>
            /// The text is stored in a "Detailed" element nested inside the "Description" section
            /// element.
            /// </summary>
            [XmlElement("Detailed")]
            public string Description { get; set; }

            public CFG_Description()
            {
                this.Description = "";
            }

            public static readonly CFG_Description DEFAULT = new CFG_Description();

            /// <summary>
            /// Returns the shared DEFAULT itself, not a copy, unlike CFG_General.
            /// </summary>
            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Description c = (CFG_Description)config;
                this.Description = c.Description;
            }

            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte version = 2;
                serializer.WriteVersion(version);
                serializer.Write(Description);
                serializer.WritePadding(version, 64);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                const byte version = 2;
                deserializer.ReadVersion(version);
                Description = deserializer.ReadString();
                byte skipped = deserializer.SkipPadding(64);
            }
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Data", 120, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_ProjectData", 10, "Zalrafen.Designer.CP_ProjectData, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_ProjectData : CFG_Base, IXmlSerializable
        {
            Zalrafen.Remoting4.SceneModel.DataModel projectDataModel;

            public Zalrafen.Remoting4.SceneModel.DataModel ProjectDataModel
            {
                get { return this.projectDataModel; }
                set { this.projectDataModel = value; }
            }

            /// <summary>
            /// Starts with an empty data model, so the property is non-null until set otherwise.
            /// </summary>
            public CFG_ProjectData()
            {
                this.projectDataModel = new Remoting4.SceneModel.DataModel();
            }

            public static readonly CFG_ProjectData DEFAULT = new CFG_ProjectData();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_ProjectData c = (CFG_ProjectData)config;
                // Deep copy through the model's Clone; a source whose model is null throws here.
                this.projectDataModel = c.projectDataModel.Clone();
            }

            /// <summary>
            /// IXmlSerializable expects null from GetSchema when no schema is supplied.
            /// </summary>
            public XmlSchema GetSchema()
            {
                return null;
            }

            /// <summary>
            /// Reads the XAML text once, validates it in a first pass, and only then parses it into
            /// objects from the same text.
            /// </summary>
            public void ReadXml(XmlReader reader)
            {
                try
                {
                    // ReadInnerXml returns the element's content and moves the reader past its end
                    // tag, the position XmlSerializer expects after ReadXml returns.
                    string xamlText = reader.ReadInnerXml();
                    // The validation pass runs first: CheckXamlTypes throws on the first element
                    // or attribute it rejects, which jumps to the catch before XamlReader.Load
                    // creates any object.
                    using (XmlReader xml = XmlReader.Create(new StringReader(xamlText))) CheckXamlTypes(xml);
                    // XamlReader.Load builds the object graph; the cast throws when the XAML root
                    // is some other type.
                    this.projectDataModel = (Zalrafen.Remoting4.SceneModel.DataModel)XamlReader.Load(XmlReader.Create(new StringReader(xamlText)));
                }
                catch (Exception ex)
                {
                    // Any failure, from validation, parsing or the cast, is logged and swallowed;
                    // projectDataModel keeps its previous value, which in a freshly built object
                    // is the empty model.
                    VLog.Error(SR.Project_Module, SR.E20038, ex, VPopup.DesignOnly);
                }
            }

            /// <summary>
            /// Throws unless the XAML names only data model types, strings, and the null, type and array
            /// forms that XamlWriter writes for their properties, so that reading a project file from
            /// another party creates no other object.
            /// </summary>
            static void CheckXamlTypes(XmlReader xml)
            {
                // The XAML language namespace, where the Null and Array elements and the Null and
                // Type markup extensions live.
                const string xamlNS = "http://schemas.microsoft.com/winfx/2006/xaml";
                Type model = typeof(Zalrafen.Remoting4.SceneModel.DataModel);
                // Builds the clr-namespace URI that XAML uses for the data model's namespace and
                // assembly, e.g. "clr-namespace:N;assembly=A" for namespace N in assembly A, so
                // only elements from exactly that pair pass.
                string modelNS = "clr-namespace:" + model.Namespace + ";assembly=" + model.Assembly.GetName().Name;
                // The same form for the System namespace in the assembly that defines string, used
                // to admit String elements.
                string systemNS = "clr-namespace:System;assembly=" + typeof(string).Assembly.GetName().Name;
                // Walks every node; only elements are checked, and their attributes are visited
                // through MoveToNextAttribute.
                while (xml.Read())
                {
                    if (xml.NodeType != XmlNodeType.Element) continue;
                    // An element passes when it lies in the model namespace, is Null or Array in
                    // the XAML namespace, or is String from the System namespace; for example an
                    // Int32 element from the System namespace throws.
                    if (xml.NamespaceURI != modelNS && !(xml.NamespaceURI == xamlNS && (xml.LocalName == "Null" || xml.LocalName == "Array"))
                        && !(xml.NamespaceURI == systemNS && xml.LocalName == "String"))
                        throw new XmlException("No data model type: " + xml.Name);
                    while (xml.MoveToNextAttribute())
                    {
                        // Matches a whole value of the form {prefix:Null} or {prefix:Type ...}
                        // with no braces inside; group 1 captures the prefix so it can be resolved
                        // below.
                        var extension = System.Text.RegularExpressions.Regex.Match(xml.Value, @"^\{(\w+):(Null|Type [^{}]*)\}$");
                        // An attribute passes when its namespace is empty, the model's, the xmlns
                        // declaration namespace or the xml: namespace, and its value does not
                        // start with "{", starts with "{}" (the XAML escape for a literal brace),
                        // or matches the pattern above with a prefix bound to the XAML namespace.
                        // Example: "{x:Null}" with x bound to the XAML namespace passes, while
                        // "{Binding Path=A}" throws.
                        if ((xml.NamespaceURI != "" && xml.NamespaceURI != modelNS && xml.NamespaceURI != "http://www.w3.org/2000/xmlns/" && xml.NamespaceURI != "http://www.w3.org/XML/1998/namespace")
                            || (xml.Value.StartsWith("{") && !xml.Value.StartsWith("{}") && !(extension.Success && xml.LookupNamespace(extension.Groups[1].Value) == xamlNS)))
                            throw new XmlException("No data model value: " + xml.Name);
                    }
                }
            }

            /// <summary>
            /// XamlWriter.Save writes the model as XAML inside the element XmlSerializer has
            /// opened; ReadXml reads the same form back.
            /// </summary>
            public void WriteXml(XmlWriter writer)
            {
                XamlWriter.Save(this.projectDataModel, writer);
            }
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Data", 121, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Assets", 10, "Zalrafen.Designer.CP_AssetHandler, Zalrafen.Designer")]
        [Browsable(false)]
        public class CFG_AssetHandling : CFG_Base
        {
            public string DefaultAssetHandlerScene { get; set; }

            public CFG_AssetHandling()
            {
                this.DefaultAssetHandlerScene = null;
            }

            public static readonly CFG_AssetHandling DEFAULT = new CFG_AssetHandling();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                var c = (CFG_AssetHandling)config;
                this.DefaultAssetHandlerScene = c.DefaultAssetHandlerScene;
            }
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Security", 150, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_ProjectLicense", 30, "Zalrafen.Designer.CP_ProjectLicense, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_ProjectLicense : CFG_Base
        {
            public static readonly CFG_ProjectLicense DEFAULT = new CFG_ProjectLicense();

            /// <summary>
            /// Kept out of XML; the XML form goes through _LicenseFile.
            /// </summary>
            [XmlIgnore]
            public Uri VPL_File
            {
                get { return vplFile; }
                set
                {
                    // Uri's inequality operator compares values; only a real change drops the
                    // cached license, so the next GetProjectLicense call loads the new file.
                    if (vplFile != value)
                    {
                        vplFile = value;
                        projectLicense = null;
                    }
                }
            }
            Uri vplFile = null;

            [XmlElement("LicenseFile")]
            public string _LicenseFile   // for XmlSerializer
            {
                get
                {
                    return vplFile == null ? null : vplFile.AbsoluteUri;
                }
                set
                {
                    try
                    {
                        VPL_File = value == null ? null : UriEx.FromAbsoluteUri(value);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            /// <summary>
            /// Stored as given, unlike SignSceneAsk, which is masked.
            /// </summary>
            [XmlElement("When")]
            public SignSceneWhen SignSceneWhen { get; set; }

            /// <summary>
            /// Both getter and setter AND the value with _AskAllowed, so bits outside that mask are
            /// never stored or returned.
            /// </summary>
            [XmlElement("Ask")]
            public SignSceneWhen SignSceneAsk
            {
                get
                {
                    return signSceneAsk & SignSceneWhen._AskAllowed;
                }
                set
                {
                    signSceneAsk = value & SignSceneWhen._AskAllowed;
                }
            }
            SignSceneWhen signSceneAsk = SignSceneWhen.None;

            /// <summary>
            /// Loads the license lazily and caches it; it loads only when nothing is cached, a file
            /// is set and a UriManager is given. A missing file or a load error returns null, with
            /// the error logged, and the next call tries again.
            /// </summary>
            public VProjectLicense GetProjectLicense(IO.UriManager uriManager)
            {
                if (projectLicense == null && vplFile != null && uriManager != null)
                {
                    try
                    {
                        if (uriManager.Exists(vplFile))
                        {
                            using (var file = uriManager.GetReadStream(vplFile))
                                projectLicense = VProjectLicense.Load(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        VLog.Error(SR.Project_Module, SR.E20039, ex, VPopup.Never);
                    }
                }
                return projectLicense;
            }
            VProjectLicense projectLicense;

            /// <summary>
            /// Both settings start at All; the Ask setter keeps only the bits inside _AskAllowed.
            /// </summary>
            public CFG_ProjectLicense()
            {
                this.SignSceneWhen = SignSceneWhen.All;
                SignSceneAsk = SignSceneWhen.All;
            }

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_ProjectLicense c = (CFG_ProjectLicense)config;
                this.VPL_File = c.VPL_File;
                this.SignSceneWhen = c.SignSceneWhen;
                this.SignSceneAsk = c.SignSceneAsk;
            }

            /// <summary>
            /// Version 2, then the URI and both settings as ints, followed by reserved padding;
            /// Deserialize reads the same order and skips padding sized by 64.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte ver = 2;
                serializer.WriteVersion(ver);
                serializer.Write(this.vplFile);
                serializer.Write((int)SignSceneWhen);
                serializer.Write((int)SignSceneAsk);
                serializer.WritePadding(1, 64);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                deserializer.ReadVersion(2);
                // Assigns the field directly rather than through VPL_File, so the setter's
                // clearing of the cached license does not run here.
                this.vplFile = deserializer.ReadUri();
                this.SignSceneWhen = (SignSceneWhen)deserializer.ReadInt32();
                SignSceneAsk = SignSceneWhen.None;
                // Goes through the property so the _AskAllowed mask also applies to the loaded
                // value.
                SignSceneAsk = (SignSceneWhen)deserializer.ReadInt32();
                byte skipped = deserializer.SkipPadding(64);
            }
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Security", 150, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_SystemLock", 40, "Zalrafen.Designer.CP_SystemLock, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_SystemLock : CFG_Base
        {
            /// <summary>
            /// Raw serial list; an entry may be negative until ValidateSerials converts it into an
            /// access value.
            /// </summary>
            long[] serials;

            /// <summary>
            /// The getter normalizes through ValidateSerials and returns a copy; the setter stores
            /// a copy, or an empty array for null, so callers never hold the internal array.
            /// </summary>
            [XmlElement("Serials")]
            public long[] Serials
            {
                get
                {
                    ValidateSerials();
                    return (long[])this.serials.Clone();
                }
                set
                {
                    this.serials = value != null ? (long[])value.Clone() : new long[0];
                }
            }

            /// <summary>
            /// Access value per serial, kept parallel to serials by ValidateSerials.
            /// </summary>
            SysLockAccess[] access;

            /// <summary>
            /// Same copy rules as Serials; the getter also normalizes first.
            /// </summary>
            [XmlElement("Access")]
            public SysLockAccess[] Access
            {
                get
                {
                    ValidateSerials();
                    return (SysLockAccess[])this.access.Clone();
                }
                set
                {
                    this.access = value != null ? (SysLockAccess[])value.Clone() : new SysLockAccess[0];
                }
            }

            /// <summary>
            /// Rebuilds access whenever it is missing or its length differs from serials: a
            /// negative serial becomes DesRT and is stored as its positive value, any other becomes
            /// RT. Example: serials {-12, 40} with an empty access array become {12, 40} with
            /// access {DesRT, RT}. When the lengths already match, nothing changes.
            /// </summary>
            void ValidateSerials()
            {
                if (serials != null)
                {
                    if (access == null || access.Length != serials.Length)
                    {
                        var cnt = serials.Length;
                        access = new SysLockAccess[cnt];

                        for (var i = 0; i < cnt; ++i)
                        {
                            if (serials[i] < 0L)
                            {
                                access[i] = SysLockAccess.DesRT;
                                serials[i] = -serials[i];
                            }
                            else
                            {
                                access[i] = SysLockAccess.RT;
                            }
                        }
                    }
                }
            }


            /// <summary>
            /// Masked like Ask below; both start at _AskAllowed.
            /// </summary>
            [XmlElement("When")]
            public SignSceneWhen When { get; set; }

            [XmlElement("Ask")]
            public SignSceneWhen Ask
            {
                get
                {
                    return ask & SignSceneWhen._AskAllowed;
                }
                set
                {
                    ask = value & SignSceneWhen._AskAllowed;
                }
            }
            SignSceneWhen ask;

            public CFG_SystemLock()
            {
                this.serials = new long[0];
                this.access = new SysLockAccess[0];
                this.When = SignSceneWhen._AskAllowed;
                this.Ask = SignSceneWhen._AskAllowed;
            }
            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }
            protected override void CopyValues(IConfiguration config)
            {
                CFG_SystemLock c = (CFG_SystemLock)config;
                this.serials = (long[])c.serials?.Clone();
                this.access = (SysLockAccess[])c.access?.Clone();
                this.When = c.When;
                this.Ask = c.Ask;
            }
            /// <summary>
            /// Version 2, the serial array as one object, then When and Ask as ints; the access
            /// array is not written, and Deserialize reads the same three items in order.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte version = 2;
                serializer.WriteVersion(version);
                serializer.Write(serials);
                serializer.Write((int)When);
                serializer.Write((int)Ask);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                const byte version = 2;
                deserializer.ReadVersion(version);
                serials = (long[])deserializer.ReadObject();
                When = (SignSceneWhen)deserializer.ReadInt32();
                Ask = (SignSceneWhen)deserializer.ReadInt32();
            }

            /// <summary>
            /// Shared default instance returned by GetDefault.
            /// </summary>
            public static readonly CFG_SystemLock DEFAULT = new CFG_SystemLock();
        }



        [Browsable(false)]
        [Obsolete("Do not access CFG_Culture")]
        public class CFG_Culture : CFG_Base
        {
            [XmlElement("Culture")]
            [Obsolete("Do not access CFG_Culture")]
            public string _Culture
            {
                get { return Culture.SerialisationTag; }
                // Parses the serialization tag; on failure it falls back to the system culture
                // only when no culture is set, otherwise the current culture stays.
                set
                {
                    try
                    {
                        Culture = VCultureInfo.FromSerialisationTag(value);
                    }
                    catch (Exception)
                    {
                        if (Culture == null)
                            Culture = VCultureInfo.SystemCulture;
                    }
                }
            }

            [XmlElement("CharacterSets")]
            [Obsolete("Do not access CFG_Culture")]
            public CharacterSets CharacterSets { get; set; }

            [XmlIgnore]
            [Obsolete("Do not access CFG_Culture")]
            public VCultureInfo Culture = VCultureInfo.SystemCulture;

            public CFG_Culture()
            {
                // Default character sets are Latin combined with Symbols.
                CharacterSets = Zalrafen.Kernel.Sys.CharacterSets.Latin | Zalrafen.Kernel.Sys.CharacterSets.Symbols;
            }

            public static readonly CFG_Culture DEFAULT = new CFG_Culture();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Culture c = (CFG_Culture)config;

                this.Culture = c.Culture;
                this.CharacterSets = c.CharacterSets;
            }

            /// <summary>
            /// Version 2, the culture's tag string, the character sets as an int, then padding;
            /// Deserialize reads the tag back through FromSerialisationTag in the same order.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte version = 2;
                serializer.WriteVersion(version);
                serializer.Write(Culture.SerialisationTag);
                serializer.Write((int)CharacterSets);
                serializer.WritePadding(version, 64);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                const byte version = 2;
                deserializer.ReadVersion(version);
                this.Culture = VCultureInfo.FromSerialisationTag(deserializer.ReadString());
                this.CharacterSets = (CharacterSets)deserializer.ReadInt32();
                byte skipped = deserializer.SkipPadding(64);
            }
        }

        /// <summary>
        /// A project font as a name paired with its font URI; CFG_Fonts.FontEntries produces these
        /// from the typeface presets.
        /// </summary>
        public class ProjectFontEntry : IVSerializable, IComparable
        {
            public String Name;
            public Uri FontUri;

            /// <summary>
            /// Copy constructor that rebuilds the URI from its absolute form; from.FontUri must not
            /// be null.
            /// </summary>
            public ProjectFontEntry(ProjectFontEntry from)
            {
                this.Name = from.Name;
                this.FontUri = UriEx.FromAbsoluteUri(from.FontUri.AbsoluteUri);
            }

            public ProjectFontEntry(string name, Uri fontUri)
            {
                this.Name = name;
                this.FontUri = fontUri;
            }

            [Localizable(false)]
            public override string ToString()
            {
                return String.Format("{0} ({1})", this.Name, this.FontUri);
            }

            #region IVSerializable Members

            /// <summary>
            /// Version 1, then name and URI; Deserialize reads them in the same order.
            /// </summary>
            public void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte ver = 1;
                serializer.WriteVersion(ver);
                serializer.Write(this.Name);
                serializer.Write(this.FontUri);
            }

            public void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                const byte ver = 1;
                deserializer.ReadVersion(ver);
                this.Name = deserializer.ReadString();
                this.FontUri = deserializer.ReadUri();
            }

            #endregion

            #region IComparable Members

            /// <summary>
            /// Gives equality only: 0 when both name and absolute URI match, otherwise -1, so it
            /// yields no ordering. Anything that is not a ProjectFontEntry, null included, throws
            /// ArgumentException.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (!(obj is ProjectFontEntry))
                    throw new ArgumentException();

                ProjectFontEntry e = (ProjectFontEntry)obj;

                if (this.Name != e.Name)
                    return -1;
                if (this.FontUri.AbsoluteUri != e.FontUri.AbsoluteUri)
                    return -1;

                return 0;
            }

            #endregion
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Text", 300, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Fonts", 10, "Zalrafen.Designer.CP_Fonts, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_Fonts : CFG_Base, IComparable, IDeserializationCallback
        {
            /// <summary>
            /// Font presets stored under "Presets" in XML and as one object in the binary stream.
            /// </summary>
            [XmlElement("Presets")]
            public VFontPresets FontPresets { get => cfgFontPresets; set => cfgFontPresets = value; }
            VFontPresets cfgFontPresets = null;

            /// <summary>
            /// Starts with the default preset set from VFontPresets.CreateDefault.
            /// </summary>
            public CFG_Fonts()
            {
                cfgFontPresets = VFontPresets.CreateDefault();
            }

            public static readonly CFG_Fonts DEFAULT = new CFG_Fonts();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            /// <summary>
            /// Resets the default 2D font styles of the presets; OnDeserialization calls it for
            /// stored versions up to 3.
            /// </summary>
            internal void UpdateToZalrafen4()
            {
                cfgFontPresets.ResetDefault2DFontStyles();
            }

            /// <summary>The typeface presets as project fonts: name and font URI.</summary>
            [XmlIgnore]
            public ProjectFontEntry[] FontEntries
            {
                get
                {
                    // Builds a new array from the typeface presets on every read; null presets or
                    // typefaces give an empty array, and ToArray takes a snapshot before
                    // conversion.
                    var typefaces = cfgFontPresets == null ? null : cfgFontPresets.Typefaces;
                    if (typefaces == null) return new ProjectFontEntry[0];
                    return typefaces.ToArray()
                        .Select(r => new ProjectFontEntry(r.Name, VTypeface2.ToUri(r.Properties as VTypeface2, true)))
                        .ToArray();
                }
            }

            /// <summary>The URI of the project font <paramref name="name"/>; null when there is none.</summary>
            public ZalrafenUri GetFont(string name)
            {
                // Rebuilds FontEntries on each call and takes the first entry whose name matches
                // exactly; no match or a null URI returns null.
                ProjectFontEntry e = FontEntries.FirstOrDefault(f => f.Name == name);
                return e == null || e.FontUri == null ? null : UriEx.AsZalrafen(e.FontUri);
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Fonts c = (CFG_Fonts)config;
                // A source without presets leaves this section's presets unchanged; otherwise they
                // are cloned, not shared.
                if (c.cfgFontPresets != null)
                {
                    this.cfgFontPresets = c.cfgFontPresets.Clone();
                }
            }

            /// <summary>
            /// Version returned by ReadVersion during Deserialize, 0 when Deserialize has not run;
            /// OnDeserialization decides on the update from it.
            /// </summary>
            short version = 0;
            private ProjectFontEntry[] _deser_FontEntries;

            /// <summary>
            /// Version 3, the presets as one object, then padding; Deserialize reads the same
            /// order.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte version = 3;
                serializer.WriteVersion(version);
                serializer.Write(cfgFontPresets);
                serializer.WritePadding(version, 64);
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                const byte version = 3;
                this.version = deserializer.ReadVersion(version);
                this.cfgFontPresets = (VFontPresets)deserializer.ReadObject();
                byte skipped = deserializer.SkipPadding(64);
            }

            /// <summary>
            /// First imports any entries in _deser_FontEntries into a fresh default preset set,
            /// each replacing a preset of the same name; an entry that fails to import is logged
            /// and skipped, so the rest still load, and clearing the list afterwards makes a second
            /// call skip this step. Then the version check applies the update.
            /// </summary>
            void IDeserializationCallback.OnDeserialization(object sender)
            {
                if (_deser_FontEntries != null)
                {
                    this.cfgFontPresets = VFontPresets.CreateDefault();

                    for (Int32 i = 0; i < _deser_FontEntries.Length; i++)
                    {
                        try
                        {
                            if (this.cfgFontPresets.Typefaces.HasPreset(_deser_FontEntries[i].Name))
                                this.cfgFontPresets.Typefaces.Remove(_deser_FontEntries[i].Name);

                            VTypeface2 font = VTypeface2.Import(_deser_FontEntries[i].FontUri, null);
                            VFontPropertiesRef fp = new VFontPropertiesRef(_deser_FontEntries[i].Name, font);
                            this.cfgFontPresets.Typefaces.Add(fp);
                        }
                        catch (Exception ex)
                        {
                            VLog.Error(SR.Project_Module, "Error importing Zalrafen 2006 Project Font " + _deser_FontEntries[i].FontUri.ToString(), ex, VPopup.DesignOnly);
                        }
                    }
                    _deser_FontEntries = null;
                }

                // The test holds for every stored version up to 3, the one Serialize writes, and
                // for 0 when Deserialize never ran.
                if (version <= 3)
                {
                    UpdateToZalrafen4();
                }
            }

            #region IComparable Members

            /// <summary>
            /// Returns 0 when both preset sets are Equal and -1 otherwise; a non-CFG_Fonts argument
            /// throws ArgumentException.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (!(obj is CFG_Fonts))
                    throw new ArgumentException();

                var f = (CFG_Fonts)obj;
                if (!this.cfgFontPresets.Equals(f.cfgFontPresets))
                    return -1;

                return 0;
            }

            #endregion
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Text", 300, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Emojis", 15, "Zalrafen.Designer.CP_Emojis, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_Emojis : CFG_Base, IComparable
        {
            public String Filename { get; set; }
            public EmojiFlags Flags { get; set; }

            public CFG_Emojis()
            {
            }

            public static readonly CFG_Emojis DEFAULT = new CFG_Emojis();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Emojis c = (CFG_Emojis)config;

                this.Filename = c.Filename;
                this.Flags = c.Flags;
            }

            #region IComparable Members

            /// <summary>
            /// Unlike the other CompareTo methods, null or another type returns -1 instead of
            /// throwing; String.Compare treats two null file names as equal and compares with the
            /// current culture.
            /// </summary>
            public int CompareTo(object obj)
            {
                CFG_Emojis e = obj as CFG_Emojis;
                if (e == null)
                    return -1;

                if (String.Compare(e.Filename, this.Filename) != 0)
                    return -1;
                if (e.Flags != this.Flags)
                    return -1;

                return 0;
            }

            #endregion
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Devices", 200, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Interaction", 30, "Zalrafen.Designer.CP_Gestures, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_Gestures : CFG_Base, IComparable, IDeserializationCallback
        {

            /// <summary>
            /// Default built with true, matching what ProjectConfig's constructor creates.
            /// </summary>
            public static readonly CFG_Gestures DEFAULT = new CFG_Gestures(true);
            [XmlElement("SingleTapDuration")]
            public float SingleTapDuration { get; set; }
            [XmlElement("TapAndHoldDuration")]
            public float TapAndHoldDuration { get; set; }
            [XmlElement("MovementThresholdInPixels")]
            public float MovementThresholdInPixels { get; set; }
            [XmlElement("IntersectOnlyBeneathGestures")]
            public bool IntersectOnlyBeneathGestures { get; set; }
            [XmlElement("IntersectOnlyBoundingVolumes")]
            public bool IntersectOnlyBoundingVolumes { get; set; }
            [XmlElement("InputSmoothingWeight")]
            public float InputSmoothingWeight { get; set; }
            [XmlElement("InputInterpolationDelay")]
            public float InputInterpolationDelay { get; set; }
            [XmlElement("IntersectHighLevelLayerFirst")]
            public bool IntersectHighLevelLayerFirst { get; set; }

            [XmlElement("GestureBehaviorPresets")]
            public Basics.VGestureBehaviorPresets GestureBehaviorPresets { get => cfgGestureBehaviorPresets; set => cfgGestureBehaviorPresets = value; }
            Basics.VGestureBehaviorPresets cfgGestureBehaviorPresets = null;

            /// <summary>
            /// Chains to the parameterless constructor first, then overrides the one flag it sets
            /// to false.
            /// </summary>
            public CFG_Gestures(bool intersectHiLevLayerFirst) : this()
            {
                this.IntersectHighLevelLayerFirst = intersectHiLevLayerFirst;
            }

            /// <summary>
            /// Defaults: tap duration 0.3, tap-and-hold duration 1.5, movement threshold 3 pixels,
            /// no smoothing or interpolation delay, and the default gesture behavior presets.
            /// </summary>
            public CFG_Gestures()
            {
                cfgGestureBehaviorPresets = Basics.VGestureBehaviorPresets.CreateDefault();

                this.SingleTapDuration = 0.3f;
                this.TapAndHoldDuration = 1.5f;
                this.MovementThresholdInPixels = 3f;
                this.IntersectOnlyBeneathGestures = true;
                this.IntersectOnlyBoundingVolumes = false;
                this.InputSmoothingWeight = 0f;
                this.InputInterpolationDelay = 0f;
                this.IntersectHighLevelLayerFirst = false;
            }


            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Gestures c = (CFG_Gestures)config;

                this.SingleTapDuration = c.SingleTapDuration;
                this.TapAndHoldDuration = c.TapAndHoldDuration;
                this.MovementThresholdInPixels = c.MovementThresholdInPixels;
                this.IntersectOnlyBeneathGestures = c.IntersectOnlyBeneathGestures;
                this.IntersectOnlyBoundingVolumes = c.IntersectOnlyBoundingVolumes;
                this.InputSmoothingWeight = c.InputSmoothingWeight;
                this.InputInterpolationDelay = c.InputInterpolationDelay;
                this.IntersectHighLevelLayerFirst = c.IntersectHighLevelLayerFirst;
                // A source without presets leaves the current presets in place; otherwise they are
                // cloned.
                if (c.cfgGestureBehaviorPresets != null)
                    this.cfgGestureBehaviorPresets = c.cfgGestureBehaviorPresets.Clone();
            }

            /// <summary>
            /// Version 3, the seven tuning values, then the presets and padding sized by 512;
            /// Deserialize must read in this exact order.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte version = 3;

                serializer.WriteVersion(version);
                serializer.Write(SingleTapDuration);
                serializer.Write(TapAndHoldDuration);
                serializer.Write(MovementThresholdInPixels);
                serializer.Write(IntersectOnlyBeneathGestures);
                serializer.Write(IntersectOnlyBoundingVolumes);
                serializer.Write(InputSmoothingWeight);
                serializer.Write(InputInterpolationDelay);
                serializer.Write(cfgGestureBehaviorPresets);
                serializer.WritePadding(version, 512);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                const byte version = 3;
                deserializer.ReadVersion(version);
                this.SingleTapDuration = deserializer.ReadSingle();
                this.TapAndHoldDuration = deserializer.ReadSingle();
                this.MovementThresholdInPixels = deserializer.ReadSingle();
                this.IntersectOnlyBeneathGestures = deserializer.ReadBoolean();
                this.IntersectOnlyBoundingVolumes = deserializer.ReadBoolean();
                this.InputSmoothingWeight = deserializer.ReadSingle();
                this.InputInterpolationDelay = deserializer.ReadSingle();

                this.cfgGestureBehaviorPresets = (Basics.VGestureBehaviorPresets)deserializer.ReadObject();
                // Also makes the loaded presets the static ActivePreset, a process-wide effect:
                // the last CFG_Gestures read wins, even if its config is later discarded.
                Basics.VGestureBehaviorPresets.ActivePreset = this.cfgGestureBehaviorPresets;

                byte skipped = deserializer.SkipPadding(512);
            }

            void IDeserializationCallback.OnDeserialization(object sender)
            {
            }

            #region IComparable Members

            /// <summary>
            /// Any two CFG_Gestures compare as 0 whatever their values; other types throw
            /// ArgumentException.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (!(obj is CFG_Gestures))
                    throw new ArgumentException();

                return 0;
            }

            #endregion
        }

        [Obsolete("Do not access CFG_Profile")]
        public class CFG_Profile : CFG_Base
        {
            [Obsolete("Do not access CFG_Profile")]
            public Guid ProfileID = Guid.Empty;

            public CFG_Profile()
            {
            }

            public static readonly CFG_Profile DEFAULT = new CFG_Profile();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Profile c = (CFG_Profile)config;
                this.ProfileID = c.ProfileID;
            }

            /// <summary>
            /// Writes the GUID in struct form, read back with ReadStruct&lt;Guid&gt; under the same
            /// version 1.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte version = 1;
                serializer.WriteVersion(version);
                serializer.WriteStruct(ProfileID);
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                const byte version = 1;
                deserializer.ReadVersion(version);
                ProfileID = deserializer.ReadStruct<Guid>();
            }
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Graphics", 400, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Layout", 20, "Zalrafen.Designer.CP_AdvLayout, Zalrafen.Designer")]
        public class CFG_AdvLayout : CFG_Base
        {
            /// <summary>
            /// Nullable, so "no preview" is null; CopyValues copies it and XML carries it, but the
            /// binary Serialize does not.
            /// </summary>
            public int? PreviewIndex { get; set; }

            List<LayoutSceneMetaData> list;

            /// <summary>
            /// Getter only: XmlSerializer adds each "Layout" element to this existing list instead
            /// of assigning a new one.
            /// </summary>
            [XmlElement("Layout")]
            public List<LayoutSceneMetaData> List
            {
                get { return list; }
            }

            public CFG_AdvLayout()
            {
                list = new List<LayoutSceneMetaData>();
            }

            public static readonly CFG_AdvLayout DEFAULT = new CFG_AdvLayout();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            /// <summary>
            /// Prefers the first layout whose CSV Tags list contains the machine tag, with both
            /// sides passed through ValidateTag before comparing; failing that, returns the first
            /// layout marked IsDefault, or null. Example: with L0 tagged "a,b" and L1 marked
            /// default, a machine tag equal to "b" after validation returns L0, any other returns
            /// L1.
            /// </summary>
            public LayoutSceneMetaData GetDefaultLayout(string machineTag)
            {
                if (list != null)
                {
                    machineTag = Zalrafen.Config.ZalrafenConfigFile.ValidateTag(machineTag);
                    if (!string.IsNullOrWhiteSpace(machineTag))
                    {
                        foreach (LayoutSceneMetaData data in list)
                        {
                            // Tags are parsed as invariant CSV; a layout without tags is skipped
                            // in the tag pass but still counts in the default pass.
                            var tags = Remoting4.ArrayCsvTypeConverter<string>.FromInvariantString(data.Tags);
                            if (tags == null || tags.Length == 0)
                                continue;
                            foreach (var tag in tags)
                                if (machineTag == Zalrafen.Config.ZalrafenConfigFile.ValidateTag(tag))
                                    return data;
                        }
                    }

                    foreach (LayoutSceneMetaData data in list)
                    {
                        if (data.IsDefault)
                            return data;
                    }
                }
                return null;
            }

            /// <summary>
            /// Gives the index of the first layout marked IsDefault; when none is marked, returns
            /// false and leaves index at 0.
            /// </summary>
            public bool TryGetDefaultLayoutIndex(out int index)
            {
                index = 0;
                if (list == null)
                    return false;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].IsDefault)
                    {
                        index = i;
                        return true;
                    }
                }
                return false;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_AdvLayout c = (CFG_AdvLayout)config;

                // Rebuilds the list from clones of the source items, so the two sections share no
                // layout objects.
                this.list = new List<LayoutSceneMetaData>();
                foreach (LayoutSceneMetaData dat in c.list)
                {
                    this.list.Add(dat.Clone());
                }

                this.PreviewIndex = c.PreviewIndex;
            }

            /// <summary>
            /// Version 3, the item count, each item, then padding; Deserialize reads the count
            /// first and that many objects, so a count of 0 or less yields an empty list.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte version = 3;
                serializer.WriteVersion(version);
                int count = list.Count;
                serializer.Write(count);
                for (int i = 0; i < count; i++)
                    serializer.Write(list[i]);
                serializer.WritePadding(version, 128);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                const byte version = 3;
                deserializer.ReadVersion(version);

                int count = deserializer.ReadInt32();
                this.list = new List<LayoutSceneMetaData>();

                for (int i = 0; i < count; i++)
                    list.Add((LayoutSceneMetaData)deserializer.ReadObject());

                byte skipped = deserializer.SkipPadding(128);
            }

            /// <summary>
            /// True for the same instance, or for equal counts with items pairwise Equal in list
            /// order; PreviewIndex is not compared.
            /// </summary>
            public bool CompareTo(IConfiguration cfg)
            {
                if (!(cfg is CFG_AdvLayout))
                    return false;
                if (object.ReferenceEquals(this, cfg))
                    return true;

                CFG_AdvLayout o = (CFG_AdvLayout)cfg;
                int count = this.list.Count;

                if (count != o.list.Count)
                    return false;

                for (int i = 0; i < count; i++)
                {
                    if (!object.Equals(this.list[i], o.list[i]))
                        return false;
                }

                return true;
            }
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Graphics", 200, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Format", 10, "Zalrafen.Config.DevCfgControl, Zalrafen.Designer")]
        public class CFG_Format : CFG_Base
        {
            /// <summary>
            /// Width and Height are written as attributes on the Format element rather than as
            /// child elements.
            /// </summary>
            [XmlAttribute]
            public int Width { get; set; }

            [XmlAttribute]
            public int Height { get; set; }

            /// <summary>
            /// Default size 1920x1080.
            /// </summary>
            public CFG_Format()
            {
                Width = 1920;
                Height = 1080;
            }

            /// <summary>
            /// Takes its size from the device config when one is given; with null, the 1920x1080
            /// defaults from this() remain.
            /// </summary>
            public CFG_Format(DevCfg devCfg)
                : this()
            {
                if (devCfg != null)
                {
                    Width = devCfg.SizeWidth;
                    Height = devCfg.SizeHeight;
                }
            }

            public static readonly CFG_Format DEFAULT = new CFG_Format();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Format c = (CFG_Format)config;

                this.Width = c.Width;
                this.Height = c.Height;
            }

            /// <summary>
            /// Value equality on width and height; null or another type is not equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                var old = obj as CFG_Format;
                return old != null && old.Width == Width && old.Height == Height;
            }
            /// <summary>
            /// Equal formats give equal hashes; 1920x1080 hashes to 2073600, and 1080x1920 gives
            /// the same value, which Equals still tells apart.
            /// </summary>
            public override int GetHashCode()
            {
                return Width * Height;
            }
        }

        /// <summary>
        /// Flags for format fields; Size is the only field, so ALL equals Size, value 1.
        /// </summary>
        [Flags]
        public enum FormatFields
        {
            None = 0,
            Size = 0x01,
            ALL = Size,
        }

        [ConfigEntry("$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_Graphics", 200, "$$Zalrafen.Designer.ConfigNS.LS,Zalrafen.Designer|CFG_LogoWatermark", 90, "Zalrafen.Designer.CP_Logo, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_Logo : CFG_Base, IConfiguration2
        {
            [XmlElement("Show")]
            public bool Show { get; set; }
            [XmlElement("Position")]
            public Position LogoPosition { get; set; }
            [XmlElement("Style")]
            public int Style { get; set; }
            [XmlElement("MarginH")]
            public int MarginH { get; set; }
            [XmlElement("MarginV")]
            public int MarginV { get; set; }

            /// <summary>
            /// Defaults: hidden, at Position.BR, style 8, margins of 30 each way.
            /// </summary>
            public CFG_Logo()
            {
                this.Show = false;
                this.LogoPosition = Position.BR;
                this.Style = 8;
                this.MarginH = 30;
                this.MarginV = 30;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Logo logo = (CFG_Logo)config;

                this.Show = logo.Show;

                this.LogoPosition = logo.LogoPosition;
                this.Style = logo.Style;

                this.MarginH = logo.MarginH;
                this.MarginV = logo.MarginV;
            }

            public static readonly CFG_Logo DEFAULT = new CFG_Logo();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            public enum Position
            {
                TL = 0,
                TR = 1,
                BR = 2,
                BL = 3,
            }

            /// <summary>
            /// Version 1 with no padding: Show, position as int, style and the two margins, read
            /// back in the same order.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                const byte version = 1;
                serializer.WriteVersion(version);
                serializer.Write(Show);
                serializer.Write((int)LogoPosition);
                serializer.Write(Style);
                serializer.Write(MarginH);
                serializer.Write(MarginV);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                const byte version = 1;
                deserializer.ReadVersion(version);
                Show = deserializer.ReadBoolean();
                LogoPosition = (Position)deserializer.ReadInt32();
                Style = deserializer.ReadInt32();
                MarginH = deserializer.ReadInt32();
                MarginV = deserializer.ReadInt32();
            }

            /// <summary>
            /// The page is shown only when MustAdvertise reports true for LicDetail.Any and IsOEM
            /// is not true, counting false and null alike; propertyName is ignored.
            /// </summary>
            bool IConfiguration2.ShowPage(string propertyName)
            {
                if (Zalrafen.License.Flow.IInfoExtensions.MustAdvertise(Zalrafen.License.Flow.LicDetail.Any)
                    && Zalrafen.License.LicInfo.IsOEM != true)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Always false, so the editor cannot roll this section back through IConfiguration2.
            /// </summary>
            bool IConfiguration2.Reset(string propertyName)
            {
                return false;
            }
        }

        [Obsolete("Do not access CFG_Window")]
        public class CFG_Window : CFG_Base
        {
            public enum StartupMode
            {
                Automatic,
                Fullscreen,
                Windowed,
                Minimized,
            }

            [Flags]
            public enum DecorationFlags
            {
                ShowInTaskBar = 1,
                ControlBox = 2,
                TopMost = 4,
                CustomTitle = 8,
            }

            [Obsolete("Do not access CFG_Window")]
            public StartupMode Startup;

            [Obsolete("Do not access CFG_Window")]
            public bool AllowToggle;

            [Obsolete("Do not access CFG_Window")]
            public DecorationFlags Decoration;

            /// <summary>
            /// Each of these four properties sets or clears one bit. Example: the default
            /// Decoration is ShowInTaskBar | ControlBox = 3; setting TopMost gives 7, then clearing
            /// ShowInTaskBar gives 6.
            /// </summary>
            public bool ShowInTaskBar
            {
                get { return (this.Decoration & DecorationFlags.ShowInTaskBar) != 0; }
                set
                {
                    if (value)
                        this.Decoration |= DecorationFlags.ShowInTaskBar;
                    else
                        this.Decoration &= ~DecorationFlags.ShowInTaskBar;
                }
            }

            public bool ControlBox
            {
                get { return (this.Decoration & DecorationFlags.ControlBox) != 0; }
                set
                {
                    if (value)
                        this.Decoration |= DecorationFlags.ControlBox;
                    else
                        this.Decoration &= ~DecorationFlags.ControlBox;
                }
            }

            public bool TopMost
            {
                get { return (this.Decoration & DecorationFlags.TopMost) != 0; }
                set
                {
                    if (value)
                        this.Decoration |= DecorationFlags.TopMost;
                    else
                        this.Decoration &= ~DecorationFlags.TopMost;
                }
            }

            public bool CustomTitle
            {
                get { return (this.Decoration & DecorationFlags.CustomTitle) != 0; }
                set
                {
                    if (value)
                        this.Decoration |= DecorationFlags.CustomTitle;
                    else
                        this.Decoration &= ~DecorationFlags.CustomTitle;
                }
            }

            [Obsolete("Do not access CFG_Window")]
            public string CustomTitleText;

            /// <summary>
            /// Starts minimized, toggle disabled, with taskbar entry and control box and an empty
            /// custom title.
            /// </summary>
            public CFG_Window()
            {
                this.Startup = StartupMode.Minimized;
                this.AllowToggle = false;
                this.Decoration = DecorationFlags.ShowInTaskBar | DecorationFlags.ControlBox;
                this.CustomTitleText = "";
            }

            /// <summary>
            /// Base data is written first and Deserialize reads it back first; then version 2,
            /// startup mode, toggle, decoration flags and title, followed by padding sized by 64.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);

                const byte version = 2;
                serializer.WriteVersion(version);
                serializer.Write((int)this.Startup);
                serializer.Write(this.AllowToggle);
                serializer.Write((int)this.Decoration);
                serializer.Write(this.CustomTitleText);
                serializer.WritePadding(version, 64);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);

                const byte version = 2;
                deserializer.ReadVersion(version);
                this.Startup = (StartupMode)deserializer.ReadInt32();
                this.AllowToggle = deserializer.ReadBoolean();
                this.Decoration = (DecorationFlags)deserializer.ReadInt32();
                this.CustomTitleText = deserializer.ReadString();
                byte skipped = deserializer.SkipPadding(64);
            }

            /// <summary>
            /// Static but not readonly, so GetDefault returns whatever instance the field holds at
            /// the time.
            /// </summary>
            public static CFG_Window DEFAULT = new CFG_Window();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Window c = (CFG_Window)config;

                this.Startup = c.Startup;
                this.AllowToggle = c.AllowToggle;
                this.Decoration = c.Decoration;
                this.CustomTitleText = c.CustomTitleText;
            }
        }

        [Obsolete("Do not access CFG_Process")]
        public class CFG_Process : CFG_Base
        {
            [Flags]
            public enum ExitOptionFlags
            {
                ExitOnEscapeKey = 0x01,
                ExitOnAnyKey = 0x02,
                ExitOnMouseMove = 0x04,
                KillProcessOnExit = 0x08,
            }

            [Obsolete("Do not access CFG_Process")]
            public System.Diagnostics.ProcessPriorityClass Priority;

            [Obsolete("Do not access CFG_Process")]
            public byte Affinity;

            [Obsolete("Do not access CFG_Process")]
            public ExitOptionFlags ExitFlags;

            public CFG_Process()
            {
            }

            /// <summary>
            /// Base data first, then version 2, priority, affinity and exit flags, with padding
            /// sized by 128; Deserialize mirrors the order.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);

                const byte version = 2;
                serializer.WriteVersion(version);
                serializer.Write((int)this.Priority);
                serializer.Write(this.Affinity);
                serializer.Write((int)this.ExitFlags);
                serializer.WritePadding(version, 128);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);

                const byte version = 2;
                deserializer.ReadVersion(version);
                this.Priority = (System.Diagnostics.ProcessPriorityClass)deserializer.ReadInt32();
                this.Affinity = deserializer.ReadByte();
                this.ExitFlags = (ExitOptionFlags)deserializer.ReadInt32();
                byte skipped = deserializer.SkipPadding(128);
            }

            public static CFG_Process DEFAULT = new CFG_Process();

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Process c = (CFG_Process)config;

                this.Priority = c.Priority;
                this.Affinity = c.Affinity;
                this.ExitFlags = c.ExitFlags;
            }

            /// <summary>
            /// Sets the current process's priority class, then its affinity mask unless Affinity is
            /// 0 or 0xFF, which both leave affinity unchanged. Example: 0x05 restricts the process
            /// to processors 0 and 2; as a byte, the mask reaches only the first eight processors.
            /// </summary>
            public void Apply()
            {
                System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
                p.PriorityClass = this.Priority;
                switch (this.Affinity)
                {
                    case 0:
                        break;
                    case 0xFF:
                        break;
                    default:
                        p.ProcessorAffinity = new IntPtr(Affinity);
                        break;
                }
            }
        }

        /// <summary>
        /// Keeps arbitrary XML blocks so they survive a load and save cycle unchanged; it is not an
        /// IConfiguration, so IConfiguration2.Reset cannot target it.
        /// </summary>
        public class CFG_CustomData : IXmlSerializable, ICloneable
        {
            private List<XElement> _dataBlocks = new List<XElement>();

            public System.Xml.Schema.XmlSchema GetSchema()
            {
                return null;
            }

            public void ReadXml(System.Xml.XmlReader reader)
            {
                bool isEmpty = reader.IsEmptyElement;  // Save this before the first Read!
                reader.Read();

                // If the node is self-closing we're done here.
                if (isEmpty)
                    return;

                // Each child element is read whole with ReadOuterXml, which also moves the reader
                // past it, and parsed into an XElement; the loop ends at the first node that is
                // not an element, normally the wrapper's end tag, which the final Read consumes.
                if (reader.MoveToContent() == XmlNodeType.Element)
                {
                    reader.MoveToContent();
                    while (reader.NodeType == XmlNodeType.Element)
                    {
                        var dataBlock = XElement.Parse(reader.ReadOuterXml());
                        _dataBlocks.Add(dataBlock);
                    }
                    reader.Read();
                }
            }

            /// <summary>
            /// Writes the kept blocks back in their original order inside the wrapper element that
            /// XmlSerializer opens.
            /// </summary>
            public void WriteXml(System.Xml.XmlWriter writer)
            {
                foreach (var dataBlock in _dataBlocks)
                    dataBlock.WriteTo(writer);
            }

            object ICloneable.Clone()
            {
                return Clone();
            }
            /// <summary>
            /// The new list holds the same XElement instances, so a change made inside one block
            /// shows in both copies.
            /// </summary>
            public CFG_CustomData Clone()
            {
                var cfg = new CFG_CustomData();
                cfg._dataBlocks = new List<XElement>(this._dataBlocks);
                return cfg;
            }
        }

        public class CFG_Templates : ICloneable
        {
            /// <summary>
            /// Serialized as a "Publishing" element holding one "Rule" element per entry; being
            /// getter-only, the list is filled in place by XmlSerializer.
            /// </summary>
            [XmlArray("Publishing")]
            [XmlArrayItem(typeof(Rule), ElementName = "Rule")]
            public List<Rule> PublishingRules { get => _publishingRules; }
            private List<Rule> _publishingRules = new List<Rule>();

            object ICloneable.Clone()
            {
                return Clone();
            }

            /// <summary>
            /// Copies each rule into a new Rule, so editing a rule in the copy leaves the source
            /// untouched.
            /// </summary>
            public CFG_Templates Clone()
            {
                var cfg = new CFG_Templates();

                foreach (var rule in this.PublishingRules)
                {
                    cfg.PublishingRules.Add(new Rule()
                    {
                        SceneIdentity = rule.SceneIdentity,
                        Status = rule.Status
                    });
                }
                return cfg;
            }

            /// <summary>
            /// One publishing rule: a scene identity and its publish status, both written as XML
            /// attributes.
            /// </summary>
            public class Rule
            {
                [XmlAttribute("SceneIdentity")]
                public string SceneIdentity { get; set; }

                [XmlAttribute("Status")]
                public PublishStatus Status { get; set; }

                /// <summary>
                /// XmlSerializer writes the member name as the attribute text; the values are 0 for
                /// Published and 1 for Unpublished.
                /// </summary>
                public enum PublishStatus
                {
                    Published = 0,
                    Unpublished = 1
                }
            }
        }
        #endregion
        #endregion
    }
}
