/*
 * Describes how a published presentation starts and runs, and stores that description in a zip
 * package. DirectorManifest.Write serializes a manifest that holds the project file and a
 * RuntimeOptions. When a PublishContext carries a project license, the manifest also holds the
 * license's project name, licensee and signature. Write then adds an optional profile entry and a
 * PNG of the project icon. On loading, Deserialize fills the fields according to the stream
 * version, and OnDeserialization then turns old SingleScenePresentationOptions into RuntimeOptions
 * and checks the signature. RuntimeOptions groups a window page and a process page, whose defaults
 * and ValidateForEdition limits both depend on LicInfo.Edition.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Runtime.Serialization;
using Atalasoft.Imaging;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO.ZipCompression;
using Zalrafen.Kernel.IO.ZipCompression.Compression.DataStream;
using ICSharpCode.SharpZipLib.Zip;
using Zalrafen.License;

namespace Zalrafen.Kernel.IO
{
    /// <summary>
    /// Window settings as stored by older manifests (stream versions below 3); DirectorManifest
    /// reads one of these and converts it through the internal RuntimeOptions constructor.
    /// </summary>
    public struct SingleScenePresentationOptions : IVSerializable
    {
        /// <summary>
        /// Filled by the static constructor: fullscreen start with toggling allowed, a taskbar
        /// entry and a control box, not topmost, and no window title.
        /// </summary>
        public static readonly SingleScenePresentationOptions DEFAULT;
        public bool StartupWindowed;
        public bool AllowToggleFullscreen;
        public bool ShowInTaskbar;
        public bool TopMost;
        public bool ControlBox;
        public string WindowTitle;

        static SingleScenePresentationOptions()
        {
            DEFAULT.StartupWindowed = false;
            DEFAULT.AllowToggleFullscreen = true;
            DEFAULT.ShowInTaskbar = true;
            DEFAULT.TopMost = false;
            DEFAULT.ControlBox = true;
            DEFAULT.WindowTitle = null;
        }
        /// <summary>
        /// Writes the fields in a fixed order that Deserialize must mirror; TopMost comes last,
        /// after WindowTitle, because it is the field that version 2 added.
        /// </summary>
        public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            serializer.WriteVersion(2);
            serializer.Write(StartupWindowed);
            serializer.Write(AllowToggleFullscreen);
            serializer.Write(ShowInTaskbar);
            serializer.Write(ControlBox);
            serializer.Write(WindowTitle);
            serializer.Write(TopMost);
        }
        public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            // A version 1 stream ends after WindowTitle, so TopMost falls back to false instead of
            // reading past the struct's data.
            byte xver = deserializer.ReadVersion(2);
            StartupWindowed = deserializer.ReadBoolean();
            AllowToggleFullscreen = deserializer.ReadBoolean();
            ShowInTaskbar = deserializer.ReadBoolean();
            ControlBox = deserializer.ReadBoolean();
            WindowTitle = deserializer.ReadString();
            TopMost = xver < 2 ? false : deserializer.ReadBoolean();
        }
    }

    /// <summary>
    /// Zip manifest of a presentation: it carries the project file, the runtime options and the
    /// layout identity, and, when published with a license, the data needed to verify the signature
    /// on load.
    /// </summary>
    public sealed class DirectorManifest : BaseManifest, IDeserializationCallback
    {
        private string layoutIdentity;
        private ProjectFile projectFile;

        public string LayoutIdentity { get { return layoutIdentity; } }
        /// <summary>
        /// True only for identities starting with '*', such as the '*DefaultLayout*' given to
        /// manifests older than version 4; a null identity counts as false.
        /// </summary>
        public bool IsInternalLayout { get { return layoutIdentity == null ? false : layoutIdentity.StartsWith("*"); } }
        public ProjectFile ProjectFile { get { return projectFile; } }

        /// <summary>
        /// Private, so manifests are built only by Write or by deserialization.
        /// </summary>
        private DirectorManifest(string layoutIdentity, ProjectFile projectFile, RuntimeOptions options)
        {
            this.layoutIdentity = layoutIdentity;
            this.projectFile = projectFile;
            this.Options = options;
        }

        /// <summary>
        /// Replaced as a whole by Deserialize for version 3 and later, or by OnDeserialization when
        /// an old options struct was read.
        /// </summary>
        public RuntimeOptions Options = new RuntimeOptions();
        /// <summary>
        /// Holds an old-format options struct from Deserialize until OnDeserialization converts it.
        /// </summary>
        private SingleScenePresentationOptions oldOptions;
        private bool haveOldOptions;

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(4, Zalrafen2008.R5_20, "Director");

            serializer.Write(projectFile);
            serializer.Write(Options);

            // Only a PublishContext with a license produces the signed block; the leading boolean
            // tells Deserialize whether the three license values follow.
            PublishContext pc = context.Context as PublishContext;
            if (pc != null && pc.ProjectLicense != null)
            {
                serializer.Write(true);
                serializer.Write(pc.ProjectLicense.ProjectName);
                serializer.Write(pc.ProjectLicense.Licensee);
                serializer.Write(pc.ProjectLicense.GetSignature());
            }
            else
            {
                serializer.Write(false);
            }

            serializer.Write(layoutIdentity);
        }

        /// <summary>
        /// License values read from a signed manifest; _sig stays null for unsigned ones, which
        /// makes OnDeserialization skip verification.
        /// </summary>
        string _projectName;
        string _licensee;
        byte[] _sig;

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Each later field is gated on this version, so packages written at versions 1 to 3
            // still load.
            short xver = deserializer.ReadVersion(4);
            projectFile = (ProjectFile)deserializer.ReadObject();
            if (xver >= 3) Options = (RuntimeOptions)deserializer.ReadObject();
            else
            {
                oldOptions = (SingleScenePresentationOptions)deserializer.ReadObject();
                haveOldOptions = true;
            }

            // Version 1 has no license flag at all. The project name and licensee are pushed to
            // LicInfo as soon as they are read, before OnDeserialization checks the signature.
            if (xver >= 2 && deserializer.ReadBoolean())
            {
                _projectName = deserializer.ReadString();
                _licensee = deserializer.ReadString();
                LicInfo.CurrentProjectName = _projectName;
                LicInfo.CurrentLicensee = _licensee;
                _sig = (byte[])deserializer.ReadObject();
            }


            // Manifests before version 4 get the internal default layout, so IsInternalLayout is
            // true for them.
            if (xver >= 4) layoutIdentity = deserializer.ReadString();
            else layoutIdentity = "*DefaultLayout*";
        }

        /// <summary>
        /// Runs after the object graph is read. It converts any old options first, then verifies
        /// the signature; a failed check clears _sig and throws, so base.OnDeserialization is
        /// reached only for unsigned or verified manifests.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            if (haveOldOptions)
            {
                Options = new RuntimeOptions(oldOptions);
                haveOldOptions = false;
            }

            if (_sig != null && !VProjectLicense.VerifySignature(_sig))
            {
                _sig = null;
                throw new System.Runtime.Serialization.SerializationException("Can't load signed director for project: " + _projectName + ", " + _licensee);
            }

            base.OnDeserialization(sender);
        }

        public override object Read(UriManager uriManager, ZipFile zip, bool importResources, UriCollectionEventHandler handler, ProgressItem progress, EventHandler overwriteUserQuery)
        {
            return null;
        }

        public override UriCollection ReadUriCollection(ZipFile zip)
        {
            return null;
        }

        /// <summary>
        /// Writes a presentation package: the manifest, then a Profile entry when profile is not
        /// null, then a Snapshot entry when the project icon is a Bitmap. The null checks sit
        /// inside the try, so even an ArgumentNullException reaches the caller wrapped in the outer
        /// Exception, with the uri in its message.
        /// </summary>
        public static void Write(Uri uri, ProjectFile projectFile, object profile, string layoutIdentity, RuntimeOptions options, VProjectLicense lic)
        {
            try
            {
                if (uri == null) throw new ArgumentNullException("uri");
                if (projectFile == null) throw new ArgumentNullException("projectFile");

                System.IO.Stream strm = projectFile.UriManager.GetWriteStream(uri);

                using (strm)
                {
                    ZStreamOut zos = new ZStreamOut(strm);
                    using (zos)
                    {
                        VBinaryFormatter formatter = new VBinaryFormatter();

                        zos.PutNextEntry(new ZEntry(BaseManifest.MANIFEST_NAME));
                        // The context must be set before the manifest is serialized, because
                        // DirectorManifest.Serialize looks for a PublishContext here to decide
                        // whether to write the license block. The same context stays on the
                        // formatter for the profile.
                        formatter.Context = new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.Persistence, new PublishContext(lic, PublishOptions.None));
                        formatter.Serialize(zos, new DirectorManifest(layoutIdentity, projectFile, options));
                        zos.CloseEntry();

                        // -------- Write Profile -------- //
                        if (profile != null)
                        {
                            zos.PutNextEntry(new ZEntry("Profile"));
                            formatter.Serialize(zos, profile);
                            zos.CloseEntry();
                        }

                        if (projectFile.Config.General.Icon is System.Drawing.Bitmap)
                        {
                            zos.PutNextEntry(new ZEntry("Snapshot"));
                            // The icon is encoded to PNG in memory and rewound to position 0
                            // before copying, so the copy starts at the first encoded byte.
                            System.IO.MemoryStream strmSnap = new MemoryStream();
                            projectFile.Config.General.Icon.Save(strmSnap, System.Drawing.Imaging.ImageFormat.Png);
                            strmSnap.Flush();
                            strmSnap.Position = 0;
                            IOUtils.CopyStream(strmSnap, zos);
                            strmSnap.Close();
                            zos.CloseEntry();
                        }
                        // Finish completes the zip before the using blocks dispose zos and the
                        // target stream.
                        zos.Finish();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Couldn't write Presentation: " + uri, ex);
            }
        }

        /// <summary>
        /// The image comes from the icon of the project this manifest holds, not from the zip
        /// argument; an icon that is not a Bitmap yields null.
        /// </summary>
        public override AtalaImage ReadImage(ZipFile zip)
        {
            System.Drawing.Bitmap b = projectFile.Config.General.Icon as System.Drawing.Bitmap;
            return b == null ? null : AtalaImage.FromBitmap(b);
        }
    }

    /// <summary>
    /// Window and process options a presentation runs with. Every constructor starts from Reset,
    /// which clones each page's edition-dependent DEFAULT, so a new instance does not share its
    /// pages with DEFAULT.
    /// </summary>
    [CModel.DisplayName("Options")]
    public class RuntimeOptions : IConfiguration, ICloneable, IVSerializable, IDeserializationCallback
    {
        public RuntimeOptions()
        {
            ((IConfiguration)this).Reset();
        }

        /// <summary>
        /// Load and Save round-trip through VBinaryFormatter; Load throws InvalidCastException if
        /// the stream's root object is not a RuntimeOptions.
        /// </summary>
        public static RuntimeOptions Load(System.IO.Stream stream)
        {
            VBinaryFormatter f = new VBinaryFormatter();
            return (RuntimeOptions)f.Deserialize(stream);
        }

        public void Save(System.IO.Stream stream)
        {
            VBinaryFormatter f = new VBinaryFormatter();
            f.Serialize(stream, this);
        }

        /// <summary>
        /// Converts the old struct: StartupWindowed picks Windowed or Fullscreen, and a non-null
        /// WindowTitle turns CustomTitle on with that text, while a null title leaves it off with
        /// empty text. ValidateForEdition then applies the current edition's limits, so under
        /// ViewOnly either startup becomes Automatic.
        /// </summary>
        internal RuntimeOptions(SingleScenePresentationOptions old)
        {
            ((IConfiguration)this).Reset();
            window.AllowToggle = old.AllowToggleFullscreen;
            window.ControlBox = old.ControlBox;
            window.ShowInTaskBar = old.ShowInTaskbar;
            window.TopMost = old.TopMost;
            window.Startup = old.StartupWindowed ? CFG_Window.StartupMode.Windowed : CFG_Window.StartupMode.Fullscreen;
            window.CustomTitle = (old.WindowTitle != null);
            window.CustomTitleText = old.WindowTitle == null ? "" : old.WindowTitle;

            ValidateForEdition();
        }

        /// <summary>
        /// The options a project's own configuration holds (its Window and Process pages), for a presentation
        /// whose manifest carries none.
        /// </summary>
        public RuntimeOptions(ProjectConfig config)
        {
            ((IConfiguration)this).Reset();
#pragma warning disable 618 // the project's window page is read only here; its process page is not used (a new project's holds no valid priority), so the process options keep their defaults
            // Enum values are cast through int, so the project's startup and decoration enums must
            // use the same numbers as StartupMode and DecorationFlags. Decoration is copied as a
            // whole, so the CustomTitle bit comes from the project's flags, and a null title text
            // becomes empty.
            window.Startup = (CFG_Window.StartupMode)(int)config.Window.Startup;
            window.AllowToggle = config.Window.AllowToggle;
            window.Decoration = (CFG_Window.DecorationFlags)(int)config.Window.Decoration;
            window.CustomTitleText = config.Window.CustomTitleText ?? "";
#pragma warning restore 618
            // Under any edition other than ViewOnly, a project startup other than Fullscreen
            // becomes Windowed here.
            ValidateForEdition();
        }

        CFG_Window window;
        public CFG_Window Window { get { return window; } set { window = value; } }

        CFG_Process process;
        public CFG_Process Process { get { return process; } set { process = value; } }

        #region IConfiguration Members

        /// <summary>
        /// Each page copies from its counterpart in config; when config is not a RuntimeOptions,
        /// null is passed on to both pages.
        /// </summary>
        void IConfiguration.CopyFrom(IConfiguration config)
        {
            RuntimeOptions x = config as RuntimeOptions;
            ((IConfiguration)window).CopyFrom(x == null ? null : x.window);
            ((IConfiguration)process).CopyFrom(x == null ? null : x.process);
        }

        void IConfiguration.Reset()
        {
            // Clones DEFAULT rather than referencing it, so editing these pages cannot change the
            // shared defaults.
            window = (CFG_Window)((IConfiguration)CFG_Window.DEFAULT).Clone();
            process = (CFG_Process)((IConfiguration)CFG_Process.DEFAULT).Clone();
        }


        IConfiguration IConfiguration.Clone()
        {
            // The constructor has already built default pages; they are replaced at once by clones
            // of this instance's pages.
            RuntimeOptions o = new RuntimeOptions();
            o.window = (CFG_Window)((IConfiguration)window).Clone();
            o.process = (CFG_Process)((IConfiguration)process).Clone();
            return o;
        }

        #endregion
        #region ICloneable Members

        object ICloneable.Clone()
        {
            return ((IConfiguration)this).Clone();
        }
        #endregion
        #region IVSerializable Members

        void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write(window);
            serializer.Write(process);
        }

        /// <summary>
        /// Reads the two pages in the order Serialize wrote them.
        /// </summary>
        void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            deserializer.ReadVersion(1);
            window = (CFG_Window)deserializer.ReadObject();
            process = (CFG_Process)deserializer.ReadObject();
        }
        #endregion

        #region IDeserializationCallback Members

        /// <summary>
        /// Reapplies the edition limits after loading, so options saved under one edition are
        /// clamped to the edition running now.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            ValidateForEdition();
        }
        #endregion


        public void ValidateForEdition()
        {
            window.ValidateForEdition();
            process.ValidateForEdition();
        }

        [ConfigEntry("Options", 100, "Window", 10, "Zalrafen.Designer.VPR_Window, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_Window : CFG_Base
        {
            [Flags]
            public enum DecorationFlags
            {
                ShowInTaskBar = 0x01,
                ControlBox = 0x02,
                TopMost = 0x04,
                CustomTitle = 0x08
            }

            public enum StartupMode
            {
                Automatic,
                Fullscreen,
                Windowed,
                Minimized
            }
            public StartupMode Startup;

            public bool AllowToggle;
            public DecorationFlags Decoration;
            /// <summary>
            /// Each flag property sets or clears one bit and leaves the others alone. With
            /// Decoration at 0x03 (ShowInTaskBar|ControlBox), setting TopMost to true gives 0x07,
            /// and then setting ControlBox to false gives 0x05.
            /// </summary>
            public bool ShowInTaskBar { get { return (Decoration & DecorationFlags.ShowInTaskBar) != 0; } set { if (value) Decoration |= DecorationFlags.ShowInTaskBar; else Decoration &= ~DecorationFlags.ShowInTaskBar; } }
            public bool ControlBox { get { return (Decoration & DecorationFlags.ControlBox) != 0; } set { if (value) Decoration |= DecorationFlags.ControlBox; else Decoration &= ~DecorationFlags.ControlBox; } }
            public bool TopMost { get { return (Decoration & DecorationFlags.TopMost) != 0; } set { if (value) Decoration |= DecorationFlags.TopMost; else Decoration &= ~DecorationFlags.TopMost; } }
            public bool CustomTitle { get { return (Decoration & DecorationFlags.CustomTitle) != 0; } set { if (value) Decoration |= DecorationFlags.CustomTitle; else Decoration &= ~DecorationFlags.CustomTitle; } }
            public string CustomTitleText;

            #region DEFAULT

            /// <summary>
            /// Built once, when the class is first initialized, from the edition LicInfo reports at
            /// that moment; every Reset clones this object.
            /// </summary>
            public static CFG_Window DEFAULT = new CFG_Window();

            public CFG_Window()
            {
                // Free, Master and any unlisted edition share the same defaults; only ViewOnly
                // starts minimized with toggling off.
                switch (LicInfo.Edition)
                {
                    case LicEdition.Free:
                        Startup = StartupMode.Fullscreen;
                        AllowToggle = true;
                        Decoration = DecorationFlags.ShowInTaskBar | DecorationFlags.ControlBox;
                        CustomTitleText = "";
                        break;

                    case LicEdition.Master:
                    default:
                        Startup = StartupMode.Fullscreen;
                        AllowToggle = true;
                        Decoration = DecorationFlags.ShowInTaskBar | DecorationFlags.ControlBox;
                        CustomTitleText = "";
                        break;
                    case LicEdition.ViewOnly:
                        Startup = StartupMode.Minimized;
                        AllowToggle = false;
                        Decoration = DecorationFlags.ShowInTaskBar | DecorationFlags.ControlBox;
                        CustomTitleText = "";
                        break;
                }
            }
            #endregion


            protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);
                serializer.Write((int)Startup);
                serializer.Write(AllowToggle);
                serializer.Write((int)Decoration);
                serializer.Write(CustomTitleText);
            }
            protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                deserializer.ReadVersion(1);
                // Enums are read back as Int32 values by cast, so an unknown number from a stream
                // is kept as it is rather than rejected.
                Startup = (StartupMode)deserializer.ReadInt32();
                AllowToggle = deserializer.ReadBoolean();
                Decoration = (DecorationFlags)deserializer.ReadInt32();
                CustomTitleText = deserializer.ReadString();
            }

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                // Throws InvalidCastException when config is another page type.
                CFG_Window o = (CFG_Window)config;
                Startup = o.Startup;
                AllowToggle = o.AllowToggle;
                Decoration = o.Decoration;
                CustomTitleText = o.CustomTitleText;
            }

            /// <summary>
            /// ViewOnly keeps Minimized and turns Fullscreen or Windowed into Automatic, turns
            /// toggling off and forces the taskbar and control-box bits on, leaving TopMost and
            /// CustomTitle untouched. Other editions keep Fullscreen and turn Automatic or
            /// Minimized into Windowed.
            /// </summary>
            public void ValidateForEdition()
            {
                switch (LicInfo.Edition)
                {
                    case LicEdition.ViewOnly:
                        Startup = Startup == StartupMode.Minimized ? StartupMode.Minimized : StartupMode.Automatic;
                        AllowToggle = false;
                        ShowInTaskBar = true;
                        ControlBox = true;
                        break;

                    default:
                        if (Startup != StartupMode.Fullscreen)
                            Startup = StartupMode.Windowed;
                        break;
                }
            }
        }

        [ConfigEntry("Options", 100, "Process", 20, "Zalrafen.Designer.VPR_Process, Zalrafen.Designer")]
        [Browsable(true)]
        public class CFG_Process : CFG_Base
        {
            [Flags]
            public enum ExitOptionFlags
            {
                ExitOnEscapeKey = 0x01,
                ExitOnAnyKey = 0x02,
                ExitOnMouseMove = 0x04,
                KillProcessOnExit = 0x08
            }
            public System.Diagnostics.ProcessPriorityClass Priority;
            /// <summary>
            /// Processor bitmask covering the first eight processors; the default 0xFF and the
            /// value 0x00 both leave the process affinity untouched in Apply.
            /// </summary>
            public byte Affinity;
            public ExitOptionFlags ExitFlags;
            public bool ExitOnEscapeKey { get { return (ExitFlags & ExitOptionFlags.ExitOnEscapeKey) != 0; } set { if (value) ExitFlags |= ExitOptionFlags.ExitOnEscapeKey; else ExitFlags &= ~ExitOptionFlags.ExitOnEscapeKey; } }
            public bool ExitOnAnyKey { get { return (ExitFlags & ExitOptionFlags.ExitOnAnyKey) != 0; } set { if (value) ExitFlags |= ExitOptionFlags.ExitOnAnyKey; else ExitFlags &= ~ExitOptionFlags.ExitOnAnyKey; } }
            public bool ExitOnMouseMove { get { return (ExitFlags & ExitOptionFlags.ExitOnMouseMove) != 0; } set { if (value) ExitFlags |= ExitOptionFlags.ExitOnMouseMove; else ExitFlags &= ~ExitOptionFlags.ExitOnMouseMove; } }
            public bool KillProcessOnExit { get { return (ExitFlags & ExitOptionFlags.KillProcessOnExit) != 0; } set { if (value) ExitFlags |= ExitOptionFlags.KillProcessOnExit; else ExitFlags &= ~ExitOptionFlags.KillProcessOnExit; } }

            #region DEFAULT

            public static CFG_Process DEFAULT = new CFG_Process();

            public CFG_Process()
            {
                // ViewOnly raises priority to AboveNormal and replaces escape-to-exit with
                // KillProcessOnExit; the other editions share Normal priority with escape-to-exit.
                switch (LicInfo.Edition)
                {
                    case LicEdition.Free:
                        Priority = System.Diagnostics.ProcessPriorityClass.Normal; Affinity = 0xFF; ExitFlags = ExitOptionFlags.ExitOnEscapeKey;
                        break;
                    case LicEdition.Master:
                    default:
                        Priority = System.Diagnostics.ProcessPriorityClass.Normal; Affinity = 0xFF; ExitFlags = ExitOptionFlags.ExitOnEscapeKey;
                        break;
                    case LicEdition.ViewOnly:
                        Priority = System.Diagnostics.ProcessPriorityClass.AboveNormal; Affinity = 0xFF; ExitFlags = ExitOptionFlags.KillProcessOnExit;
                        break;
                }
            }
            #endregion

            protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);
                serializer.Write((int)Priority);
                // Affinity goes out as a single byte, matching ReadByte in Deserialize.
                serializer.Write(Affinity);
                serializer.Write((int)ExitFlags);
            }
            protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                deserializer.ReadVersion(1);
                Priority = (System.Diagnostics.ProcessPriorityClass)deserializer.ReadInt32();
                Affinity = deserializer.ReadByte();
                ExitFlags = (ExitOptionFlags)deserializer.ReadInt32();
            }

            protected override IConfiguration GetDefault()
            {
                return DEFAULT;
            }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Process o = (CFG_Process)config;
                Priority = o.Priority;
                Affinity = o.Affinity;
                ExitFlags = o.ExitFlags;
            }

            public void ValidateForEdition()
            {
                switch (LicInfo.Edition)
                {
                    // Only the three exit-by-input bits are cleared; KillProcessOnExit and the
                    // priority keep their values.
                    case LicEdition.ViewOnly:
                        ExitOnEscapeKey = false;
                        ExitOnAnyKey = false;
                        ExitOnMouseMove = false;
                        break;
                }
            }

            /// <summary>
            /// Acts on the calling process: the priority class is always set, but affinity only for
            /// values other than 0x00 and 0xFF. For example, 0x03 restricts the process to
            /// processors 0 and 1.
            /// </summary>
            public void Apply()
            {
                System.Diagnostics.Process me = System.Diagnostics.Process.GetCurrentProcess();

                me.PriorityClass = Priority;
                switch (Affinity)
                {
                    case 0x00: break; // = error
                    case 0xFF: break; // = all
                    default: me.ProcessorAffinity = new IntPtr(Affinity); break;
                }
            }
        }
    }
}
