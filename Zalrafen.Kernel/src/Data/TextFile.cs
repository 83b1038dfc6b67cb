/*
 * Exposes the contents of a text file as a bindable Text string, loading it through the renderer's
 * resource manager so the loaded string is held as a VResString resource. During the A pass,
 * ValidateComponent2 packs File, AutoUpdate, ASync and Encoding into a PS parameter set and asks
 * the manager for a resource built by the RG generator. RG either reads the file at once or marks
 * the VResString indetermined and starts a background read on it. The component copies the text
 * into Text when it is ready, either in that same pass or on a later Z pass. When AutoUpdate is
 * set, the VResString registers a watch on the file with the UriManager.
 */
using System;
using System.Runtime.Serialization;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using static Zalrafen.Kernel.Tools.PerfMon;

namespace Zalrafen.Data
{
    [MetaData(Icon = typeof(Zalrafen.Data.TextFile))]

    public class TextFile : VComponent, IUriLoader, IValueGenerator
    {
        /// <summary>
        /// Holds the loaded text exposed by Text; unlike the settings it lives in BGroup.a, and
        /// ValidateComponent2 adds BGroup.a to its result whenever SetValue on this field returns
        /// true.
        /// </summary>
        VString _Text;
        VUri _File;
        VBoolean _AutoUpdate;
        VBoolean _ASync;
        protected VInt32 _Encoding;

        /// <summary>
        /// Holds the VResString from the resource manager; its current value is passed to
        /// GetResource on each request as the candidate for reuse.
        /// </summary>
        VResourceProperty _String;

        public override VSourceType SourceType
        {
            get { return VSourceType.Data; }
        }

        /// <summary>
        /// Both A, the file settings, and Z are input groups; ValidateComponent2 uses Z only to
        /// pick up a background load that finished after the A pass.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.Z;
            }
        }
        public TextFile(VSite site, string name)
            : base(site, name)
        {
            // Every setting except the loaded text is in group A, so changing any of them reruns
            // the resource request; the encoding is stored as an int and cast to TextEncoding on
            // read.
            _File = new VUri(BGroup.A, this);
            _AutoUpdate = new VBoolean(BGroup.A, this, true);
            _String = new VResourceProperty(BGroup.A, this, typeof(VResString));
            _Text = new VString(BGroup.a, this, "");
            _Encoding = new VInt32(BGroup.A, this, 1);
            _ASync = new VBoolean(BGroup.A, this, false);
        }

        /// <summary>
        /// The write order must match Deserialize exactly, field for field, under version 4.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(4);
            serializer.Write(_File);
            serializer.Write(_AutoUpdate);
            serializer.Write(_Text);
            serializer.Write(_String);
            serializer.Write(_Encoding);
            serializer.Write(_ASync);
        }
        /// <summary>
        /// Reads the fields back in the order Serialize wrote them; each cast throws if the stream
        /// holds a different type at that position.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(4);
            _File = (VUri)deserializer.ReadObject();
            _AutoUpdate = (VBoolean)deserializer.ReadObject();
            _Text = (VString)deserializer.ReadObject();
            _String = (VResourceProperty)deserializer.ReadObject();
            _Encoding = (VInt32)deserializer.ReadObject();
            _ASync = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// Read-only binding source; it reflects the last text ValidateComponent2 copied in, not
        /// the resource while a background read is still running.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        public string Text
        {
            get
            {
                return _Text.Value;
            }
        }

        [VBindable()]
        [VCategory("Text File")]
        [DefaultValue(null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        [Sort(1, 0)]
        [DataPool(DataPoolEx.File | DataPoolEx.FileAccessRead)]
        public Uri File
        {
            get
            {
                return _File.Value;
            }
            set
            {
                _File.SetValue(value);
            }
        }

        [VBindable()]
        [VCategory("Text File")]
        [DefaultValue(false)]
        [Sort(2, 0)]
        public bool AutoUpdate
        {
            get
            {
                return _AutoUpdate.Value;
            }
            set
            {
                _AutoUpdate.SetValue(value);
            }
        }

        [VBindable()]
        [VCategory("Text File")]
        [DefaultValue(false)]
        [Sort(2, 0)]
        public bool ASync
        {
            get
            {
                return _ASync.Value;
            }
            set
            {
                _ASync.SetValue(value);
            }
        }

        /// <summary>
        /// Any int round-trips through _Encoding, and a value RG has no case for falls back to
        /// System.Text.Encoding.Default.
        /// </summary>
        [VBindable()]
        [VCategory("Text File")]
        [DefaultValue(TextEncoding.Default)]
        [Sort(4, 0)]
        public TextEncoding Encoding
        {
            get
            {
                return (TextEncoding)_Encoding.Value;
            }
            set
            {
                _Encoding.SetValue((int)value);
            }
        }

        /// <summary>
        /// True while a background load started in the A pass has not yet delivered text; the Z
        /// pass checks it so the text is copied once the resource stops being indetermined.
        /// </summary>
        bool indetermined;

        /// <summary>
        /// Returns the incoming groups, plus BGroup.a whenever Text received a new value in either
        /// the A pass or the Z pass.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Background loading applies only when ASync is set and the renderer is not
                // forcing synchronous validation; RG makes the same choice through
                // MachineManager.LocalInternal's renderer.
                bool async = _ASync.Value && !renderer.ForceSyncValidation;

                // The current resource goes in as the reuse candidate and PS carries every setting
                // the load depends on; the result replaces _String.Value.
                _String.Value = renderer.ResourceManager.GetResource(this,
                    _String.Value, RG.SINGLETON, new PS(_File.Value, _AutoUpdate.Value,
                        _ASync.Value, (TextEncoding)_Encoding.Value));

                indetermined = _String.Value.Indetermined;

                // Copy now when loading was synchronous or the resource is already complete;
                // example: ASync is true but the text is already loaded, so indetermined is false
                // and Text updates in this same pass.
                if (!async || !indetermined)
                {
                    indetermined = false;
                    if (_Text.SetValue(((VResString)_String.Value).Text))
                        groups |= BGroup.a;
                }
            }
            // Only if the A pass left indetermined set and the resource has since cleared its
            // Indetermined flag is the text copied and the flag reset.
            if ((groups & BGroup.Z) != 0 && indetermined && !_String.Value.Indetermined)
            {
                indetermined = false;

                if (_Text.SetValue(((VResString)_String.Value).Text))
                    groups |= BGroup.a;
            }

            return groups;
        }

        #region FileIO

        /// <summary>
        /// In the optimization context the file property goes to VModule.OptimizeUriLoader;
        /// otherwise null is returned when no file URI should be reported, else a one-element array
        /// holding it.
        /// </summary>
        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            if (context == VModule.OptimizationContext)
                return VModule.OptimizeUriLoader(_File);

            if (_File == null || !_File.ShouldSerializeUri())
                return null;

            return new Uri[] { _File.Value };
        }
        /// <summary>
        /// With test true this only asks whether the URI may be replaced, answering false when File
        /// is bound; with test false it stores the new URI and invalidates File's group so the next
        /// validation reloads. oldUri is not consulted.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            if (!test)
            {
                _File.SetValue(newUri);
                Invalidate(_File.BGroup);
            }
            else
                if (_File.IsBound)
                return false;

            return true;
        }

        #endregion

        [System.ComponentModel.Localizable(false)]
        public override string GetToolTip()
        {
            // Shows the local path and up to 256 characters of text; example: a 300-character text
            // shows its first 256 characters followed by three dots.
            if (_File.Value != null)
            {
                if (_Text.Value.Length < 256)
                    return string.Format("{0}:\n{1}", _File.Value.LocalPath, _Text.Value);

                return string.Format("{0}:\n{1}...", _File.Value.LocalPath, _Text.Value.Substring(0, 256));
            }
            return base.GetToolTip();
        }

        /// <summary>
        /// Parameter set handed to the resource manager, carrying the four inputs of the load; its
        /// ToString, message and name describe the load for display.
        /// </summary>
        private struct PS : IResourceMessage, IResourcePSName
        {
            public Uri Uri;
            public bool AutoUpdate;
            public bool Async;
            public TextEncoding Encoding;

            public PS(Uri Uri, bool AutoUpdate, bool Async, TextEncoding Encoding)
            {
                this.Uri = Uri;
                this.AutoUpdate = AutoUpdate;
                this.Async = Async;
                this.Encoding = Encoding;
            }

            [System.ComponentModel.Localizable(false)]
            public override string ToString()
            {
                if (Uri == null)
                    return "<empty>";

                return string.Format("{0} {1} {2} {3}", Uri,
                    AutoUpdate ? "AutoUpdate" : "",
                    Async ? "Async" : "",
                    Encoding.ToString());
            }

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs(SR.E20224,
                    Uri != null ? Uri.ToString() : "<null>");
            }
            public string GetResourcePSName()
            {
                return string.Format("Text File: {0}", Uri != null ? Uri.ToString() : "<empty>");
            }
        }


        /// <summary>
        /// Stateless generator shared through SINGLETON; it builds or refills a VResString from a
        /// PS parameter set.
        /// </summary>
        class RG : IResourceGenerator
        {
            public static readonly RG SINGLETON = new RG();

            #region IResourceGenerator Members

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // The parameter set must be the PS built by ValidateComponent2; any other struct
                // makes this cast throw.
                PS ps = (PS)parameterSet;
                VResString str = null;
                // A reused string first drops its file watch, so a changed URI or a cleared
                // AutoUpdate does not leave the old watch in place.
                if (reuse == null)
                {
                    str = new VResString(manager, "");
                }
                else
                {
                    str = (VResString)reuse;
                    str.Unwatch();
                }

                if (ps.Uri != null)
                {
                    try
                    {
                        // Starting from Encoding.Default makes any TextEncoding value without a
                        // case below fall back to the platform default.
                        System.Text.Encoding enc = System.Text.Encoding.Default;

                        switch (ps.Encoding)
                        {
                            case TextEncoding.Default:
                                enc = System.Text.Encoding.Default;
                                break;
                            case TextEncoding.ASCII:
                                enc = System.Text.Encoding.ASCII;
                                break;
                            case TextEncoding.UTF7:
                                enc = System.Text.Encoding.UTF7;
                                break;
                            case TextEncoding.UTF8:
                                enc = System.Text.Encoding.UTF8;
                                break;
                            case TextEncoding.Unicode:
                                enc = System.Text.Encoding.Unicode;
                                break;
                            case TextEncoding.BigEndianUnicode:
                                enc = System.Text.Encoding.BigEndianUnicode;
                                break;
                        }

                        // Reads synchronously when background loading is off or validation is
                        // forced synchronous; the StreamReader constructor used here detects a
                        // byte order mark, which overrides the chosen encoding.
                        if (!ps.Async || MachineManager.LocalInternal.Renderer.ForceSyncValidation)
                        {
                            using (System.IO.StreamReader sr = new System.IO.StreamReader(
                                manager.Renderer.UriManager.GetReadStream(ps.Uri), enc))
                            {
                                str.Indetermined = false;
                                str.SetText(sr.ReadToEnd());
                            }
                        }
                        else
                        {
                            // Marked indetermined before the background read starts; a reused
                            // string keeps its previous text until the read completes.
                            str.Indetermined = true;
                            str.SetTextAsync(manager, ps.Uri, enc);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while opening or reading is logged without a popup and a
                        // fresh empty string is returned in place of the reused instance.
                        VLog.Error(creator, SR.E20225, e, VPopup.Never);

                        str = new VResString(manager, "");
                    }
                }
                else
                {
                    str = new VResString(manager, "");
                }

                // Watching happens after the load, also in the empty and error cases; Watch with a
                // null URI only clears any existing watch.
                if (ps.AutoUpdate)
                    str.Watch(ps.Uri);

                return str;
            }

            public Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
            {
                get { return Zalrafen.Kernel.Gfx.MemoryPools.System; }
            }

            public Token PerformanceToken
            {
                get { return VResourceManager.VResMiscToken; }
            }

            #endregion
        }

    }

    /// <summary>
    /// Resource-Wrapper for a simple string
    /// </summary>
    public class VResString : VResource
    {
        /// <summary>
        /// Handle of the pending background read, or null when none is running; SetTextAsync
        /// ignores new requests while it is set.
        /// </summary>
        internal IAsyncResult asyncResult;
        private readonly object asyncResultLock = new object();
        /// <summary>
        /// Buffer that the worker fills and the completion callback copies into text.
        /// </summary>
        string asyncText;

        string text;

        /// <summary>
        /// Starts the read through the delegate's BeginInvoke, with SetTextAsync_CB as completion
        /// callback and the delegate itself as state so the callback can call EndInvoke.
        /// </summary>
        internal void SetTextAsync(VResourceManager manager, Uri uri, System.Text.Encoding encoding)
        {
            if (asyncResult != null) return;

            SetTextAsync_DL d = new VResString.SetTextAsync_DL(SetTextAsync_AS);
            lock (asyncResultLock)
                this.asyncResult = d.BeginInvoke(manager, uri, encoding, SetTextAsync_CB, d);
        }

        delegate void SetTextAsync_DL(VResourceManager manager, Uri uri, System.Text.Encoding encoding);

        void SetTextAsync_AS(VResourceManager manager, Uri uri, System.Text.Encoding encoding)
        {
            this.asyncText = null;

            using (System.IO.StreamReader sr = new System.IO.StreamReader(
                                        manager.Renderer.UriManager.GetReadStream(uri), encoding))
            {
                this.asyncText = sr.ReadToEnd();
            }
        }

        /// <summary>
        /// EndInvoke rethrows any exception from the worker, so on a failed read SetText is
        /// skipped, the previous text stays and the error is logged; in every case the pending
        /// handle is cleared and the indetermined flag reset afterwards.
        /// </summary>
        void SetTextAsync_CB(IAsyncResult ar)
        {
            try
            {
                SetTextAsync_DL aDel = (SetTextAsync_DL)ar.AsyncState;
                aDel.EndInvoke(ar);
                SetText(this.asyncText);
                this.asyncText = null;
            }
            catch (Exception e)
            {
                VLog.Error(SR.TextFile_Module, SR.E20226, e, VPopup.Never);
            }
            lock (asyncResultLock)
                this.asyncResult = null;
            this.indetermined = false;
        }


        /// <summary>
        /// A string resource counts as valid whenever it holds any text, including an empty string.
        /// </summary>
        public override bool IsValid
        {
            get { return text != null; }
        }

        public override bool IsAlive
        {
            get
            {
                return text != null;
            }
        }

        public override object Value
        {
            get { return text; }
        }

        public override ResourceInfo ResourceInformation
        {
            get
            {
                String psName = null;
                if (this.ParameterSet is IResourcePSName)
                    psName = ((IResourcePSName)this.ParameterSet).GetResourcePSName();

                return new ResourceInfo(ResourceCategories.Data, psName);
            }
        }

        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                if (text == null)
                    return ResourceMemoryLoad.None;

                // flexible data
                uint bm_size = (uint)(text.Length * 2);

                // Two bytes per UTF-16 char, for example 2,000 bytes for 1,000 characters,
                // reported in the first MemoryUsage with MemoryUsage.None as the second.
                return new ResourceMemoryLoad(new MemoryUsage(bm_size, true), MemoryUsage.None);
            }
        }

        /// <summary>
        /// Provides the string value
        /// </summary>
        public string Text { get { return text; } }


        /// <summary>
        /// Increments the inherited generation counter on every call, even when the new text equals
        /// the old.
        /// </summary>
        public void SetText(string text)
        {
            this.text = text;
            generation++;
        }



        public VResString(VResourceManager manager, string text)
            : base(manager, null)
        {
            SetText(text);
        }

        /// <summary>
        /// Only one URI is watched at a time: any previous watch is released first, and if
        /// registration throws, watchUri stays null so Unwatch has nothing to release.
        /// </summary>
        public override void Watch(Uri uri)
        {
            Unwatch();
            if (uri != null)
            {
                try
                {
                    ResourceManager.Renderer.UriManager.Watch(uri, ResourceManager, this);
                    this.watchUri = uri;
                }
                catch
                {
                    this.watchUri = null;
                }
            }
        }

        /// <summary>
        /// The finally block clears watchUri even when UriManager.Unwatch throws, so the release is
        /// not retried and the exception still propagates.
        /// </summary>
        public override void Unwatch()
        {
            if (this.watchUri != null)
            {
                try
                {
                    ResourceManager.Renderer.UriManager.Unwatch(watchUri, ResourceManager, this);
                }
                finally
                {
                    this.watchUri = null;
                }
            }
        }

        Uri watchUri;

        [System.ComponentModel.Localizable(false)]
        public override string ToString()
        {
            if (text == null)
                return "<none>";

            return "Text " + this.ParameterSet.ToString();
        }
    }
}
