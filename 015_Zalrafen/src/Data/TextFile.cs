/*
 * Component that loads a text file from a URI and exposes its content as the read-only bindable
 * Text. File, AutoUpdate, ASync and Encoding belong to the invalidating group. A change to any of
 * them makes ValidateComponent2 ask the renderer's resource manager for a VResString, passing the
 * shared RG generator and a PS parameter set built from the current values. RG either reads the
 * file at once or hands it to SetTextAsync, and can keep watching the file. Serialize and
 * Deserialize store the properties in a fixed order under a version number, so data saved by
 * earlier versions still loads.
 */
using System;
using System.IO;
using System.Text;
using System.Security;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Drawing.Design;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using System.Xml.XPath;
namespace Zalrafen.Data
{
    [VToolBoxItem("Text File", "TxtFile", "Icons.TextFile.png", "Zalrafen.Nodes.Design")]
    [ClassIcon("Icons.TextFile.png", "Zalrafen.Nodes.Design")]
    [Sort(10)]
    [Serializable]
    [Category("Data")]
    public class TextFile : VComponent, IUriLoader
    {
        /// <summary>
        /// Copy of the resource's text; it is in the render group, not the invalidating group that
        /// ValidateComponent2 checks before loading.
        /// </summary>
        private VString _Text;
        private VUri _File;
        private VBoolean _AutoUpdate;
        private VBoolean _ASync;
        /// <summary>
        /// Stored as an int and cast to TextEncoding by the Encoding property and when PS is built.
        /// </summary>
        protected VInt32 _Encoding;

        public override VSourceType SourceType
        {
            get { return VSourceType.Memory; }
        }

        protected override BGroup InputGroups
        {
            get { return BGroup.Invalidating; }
        }

        /// <summary>
        /// Holds the VResString resource; its current value is handed to GetResource on each
        /// reload.
        /// </summary>
        VResourceProperty _String = null;

        public TextFile(VSite site, string name)
            : base(site, name)
        {
            _File = new VUri(BGroup.Invalidating, this);
            _AutoUpdate = new VBoolean(BGroup.Invalidating, this, true);
            _String = new VResourceProperty(BGroup.Invalidating, this, typeof(VResString));
            _Text = new VString(BGroup.Render, this, "");
            // The same value 1 is applied by Deserialize to data saved before version 2.
            _Encoding = new VInt32(BGroup.Invalidating, this, 1);
            _ASync = new VBoolean(BGroup.Invalidating, this, false);
        }

        /// <summary>
        /// The write order must match the read order in Deserialize; Encoding and ASync come last
        /// because they were added in versions 2 and 3.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(3);

            serializer.Write(_File);
            serializer.Write(_AutoUpdate);
            serializer.Write(_Text);
            serializer.Write(_String);
            serializer.Write(_Encoding);
            serializer.Write(_ASync);
        }
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Fields added later are read only when version is high enough; version 1 data gets
            // Encoding 1 and ASync false from the fallbacks, as in the constructor.
            short version = deserializer.ReadVersion(3);

            _File = (VUri)deserializer.ReadObject();
            _AutoUpdate = (VBoolean)deserializer.ReadObject();
            _Text = (VString)deserializer.ReadObject();
            _String = (VResourceProperty)deserializer.ReadObject();
            if (version >= 2) _Encoding = (VInt32)deserializer.ReadObject();
            else _Encoding = new VInt32(BGroup.Invalidating, this, 1);
            if (version >= 3) _ASync = (VBoolean)deserializer.ReadObject();
            else _ASync = new VBoolean(BGroup.Invalidating, this, false); ;
        }
        [VBindable(VBindableSupport.Read)]
        public string Text
        {
            get
            {
                return _Text.Value;
            }
        }
        [DataPool(DataPool.MediaContent)]
        [Sort(1)]
        [Category("Text File")]
        [VBindable]
        [DefaultValue((string)null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public ZalrafenUri File
        {
            get { return _File.Value; }
            set { _File.SetValue(value); }
        }
        [Sort(2)]
        [DefaultValue(false)]
        [Category("Text File")]
        [VBindable]
        public bool AutoUpdate
        {
            get { return _AutoUpdate.Value; }
            set { _AutoUpdate.SetValue(value); }
        }
        [Sort(2)]
        [DefaultValue(false)]
        [Category("Text File")]
        [VBindable]
        public bool ASync
        {
            get { return _ASync.Value; }
            set { _ASync.SetValue(value); }
        }

        [Sort(4)]
        [DefaultValue(TextEncoding.Default)]
        [Category("Text File")]
        [VBindable]
        public TextEncoding Encoding
        {
            get { return (TextEncoding)_Encoding.Value; }
            set { _Encoding.SetValue((int)value); }
        }

        /// <summary>
        /// Only an Invalidating change reloads. The resource's text is copied into _Text, and
        /// Render is added to the returned groups because that render-group property has changed.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Invalidating) != 0)
            {
                bool async = false;
                async = _ASync.Value;
                _String.Value = renderer.ResourceManager.GetResource(this, _String.Value, RG.SINGLETON, new PS(_File.Value, this._AutoUpdate.Value, async, (TextEncoding)_Encoding.Value));
                _Text.Value = ((VResString)_String.Value).Text;
                groups |= BGroup.Render;
            }
            return groups;
        }

        #region IUriLoader Members

        /// <summary>
        /// Returns null when no file is set or the URI should not be serialized; otherwise it
        /// returns a one-element array with the file URI.
        /// </summary>
        ZalrafenUri[] IUriLoader.GetURIs(UriManager uriManager)
        {
            if (_File == null || !_File.ShouldSerializeUri() ) return null;
            return new ZalrafenUri[]{_File.Value};
        }

        #endregion


        /// <summary>
        /// Carries every input of a load; it is passed to GetResource and unpacked by RG.
        /// </summary>
        struct PS : IResourceMessage
        {
            public ZalrafenUri Uri;
            public bool AutoUpdate,Async;
            public TextEncoding Encoding;

            public PS(ZalrafenUri Uri, bool AutoUpdate,bool Async, TextEncoding Encoding)
            {
                this.Uri = Uri;
                this.AutoUpdate = AutoUpdate;
                this.Async = Async;
                this.Encoding = Encoding;
            }

            public override string ToString()
            {
                if (Uri == null) return "<empty>";

                // For a Uri printing as x, with AutoUpdate false, Async true and UTF8, this gives
                // "x  Async UTF8"; the empty AutoUpdate slot leaves two spaces.
                return string.Format("{0} {1} {2} {3}", Uri, AutoUpdate ? "AutoUpdate" : "", Async ? "Async" : "", Encoding.ToString());
            }

            #region IResourceMessage Members

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Loading Textfile {0}", Uri != null ? Uri.ToString() : "<null>");
            }
            #endregion
        }

        #region RG
        /// <summary>
        /// Stateless generator, shared through SINGLETON, that fills a VResString from the URI and
        /// settings in PS.
        /// </summary>
        class RG : IResourceGenerator
        {
            public Zalrafen.Kernel.Gfx.VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                var ps = (PS)parameterSet;

                VResString Doc = null;
                // A new resource starts with empty text. A reused one is unwatched first, and
                // Watch at the end is called again only when AutoUpdate is set, so turning
                // AutoUpdate off stops the watch.
                if (reuse == null)
                    Doc = new VResString(manager, "");
                else
                {
                    Doc = (VResString)reuse;
                    Doc.Unwatch();
                }

                if (ps.Uri != null)
                {
                    // Failures while opening or reading are logged and not rethrown, so the
                    // resource is returned without a new SetText call.
                    try
                    {
                        // Any TextEncoding value not listed below leaves
                        // System.Text.Encoding.Default in place.
                        System.Text.Encoding encoding = System.Text.Encoding.Default;
                        switch (ps.Encoding)
                        {
                            case TextEncoding.Default: encoding = System.Text.Encoding.Default; break;
                            case TextEncoding.ASCII: encoding = System.Text.Encoding.ASCII; break;
                            case TextEncoding.UTF7: encoding = System.Text.Encoding.UTF7; break;
                            case TextEncoding.UTF8: encoding = System.Text.Encoding.UTF8; break;
                            case TextEncoding.Unicode: encoding = System.Text.Encoding.Unicode; break;
                            case TextEncoding.BigEndianUnicode: encoding = System.Text.Encoding.BigEndianUnicode; break;
                        }

                        // The synchronous path reads the whole stream and disposes the reader
                        // before returning. The async path passes the URI and encoding to
                        // SetTextAsync and reads nothing here.
                        if (!ps.Async)
                        {
                            using (StreamReader sr = new StreamReader(manager.Renderer.UriManager.GetReadStream(ps.Uri), encoding))
                                Doc.SetText(sr.ReadToEnd());
                        }
                        else
                        {
                            Doc.SetTextAsync(manager, ps.Uri, encoding);
                        }
                    }
                    catch (Exception ex) { VLog.Error("TextFile", "Failed to read Text File.", ex); }
                }
                if (ps.AutoUpdate) Doc.Watch(ps.Uri);
                return Doc;
            }

            /// <summary>
            /// RG has no fields, so one instance serves every TextFile.
            /// </summary>
            public static RG SINGLETON = new RG();
        }

        #endregion
    }
}
