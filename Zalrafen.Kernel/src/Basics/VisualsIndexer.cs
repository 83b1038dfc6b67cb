/*
 * Takes one input URI, asks DataPoolManager which data pool it belongs to, and republishes it on
 * at most one of several typed outputs: images, geometries, textures, movies, scenes, audio,
 * sound, a live-video ordinal, page or stream. Each output has a flag that is true when that
 * output received nothing. ValidateComponent2 does this routing whenever input group A is
 * validated. It queues UriChanged when the input differs from the last one seen, and adds group a
 * when any output changed. Serialize and Deserialize read and write the same fields positionally,
 * with three fields that exist only from version 5. The class also gives the property grid a fixed
 * category order through IManagedCategories.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using System.Diagnostics.CodeAnalysis;

namespace Zalrafen.Basics
{
    [PropertyBindingTransformer(typeof(Uri), typeof(VUri), "Uri", "ImagesUri")]
    [MetaData]
    public class VisualsIndexer : VComponent, IManagedCategories
    {
        #region Constructors

        /// <summary>
        /// Settings the user edits (_Uri and the two Treat flags) go in group A, the value
        /// InputGroups reports; every derived output goes in group a. Per-output flags start true
        /// because nothing has been routed yet, while _IsUriInvalid starts false until the first
        /// validation sets it.
        /// </summary>
        public VisualsIndexer(VSite site, string name)
            : base(site, name)
        {
            _Uri = new VUri(BGroup.A, this);
            _TreatTextureAsImage = new VBoolean(BGroup.A, this, false);
            _ImagesUri = new VUri(BGroup.a, this);
            _ImagesInvalidUri = new VBoolean(BGroup.a, this, true);
            _TexturesUri = new VUri(BGroup.a, this);
            _TexturesInvalidUri = new VBoolean(BGroup.a, this, true);
            _MoviesUri = new VUri(BGroup.a, this);
            _MoviesInvalidUri = new VBoolean(BGroup.a, this, true);
            _ScenesUri = new VUri(BGroup.a, this);
            _ScenesInvalidUri = new VBoolean(BGroup.a, this, true);
            _TreatSoundAsAudio = new VBoolean(BGroup.A, this, false);
            _AudioUri = new VUri(BGroup.a, this);
            _AudioInvalidUri = new VBoolean(BGroup.a, this, true);
            _SoundUri = new VUri(BGroup.a, this);
            _SoundInvalidUri = new VBoolean(BGroup.a, this, true);
            _LiveVideoOrdinal = new VInt32(BGroup.a, this, 0);
            _LiveVideoInvalidUri = new VBoolean(BGroup.a, this, true);
            _IsUriInvalid = new VBoolean(BGroup.a, this, false);
            _GeometriesUri = new VUri(BGroup.a, this);
            _GeometriesInvalidUri = new VBoolean(BGroup.a, this, true);
            _PageUri = new VUri(BGroup.a, this);
            _PageInvalidUri = new VBoolean(BGroup.a, this, true);
            _StreamUri = new VUri(BGroup.a, this);
            _StreamInvalidUri = new VBoolean(BGroup.a, this, true);
            _InvalidUri = new VUri(BGroup.a, this);

            // The event is registered under the "Visual" category, the same category as the Uri
            // property whose changes trigger it.
            _UriChanged = new VStaticEvent(BGroup.a, this, "UriChanged", "Visual");
        }
        #endregion

        #region Serialization

        /// <summary>
        /// The write order is the stream format: Deserialize reads the same objects back by
        /// position, so any field added or moved here must be matched there and guarded by a
        /// version check.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 5 marks streams that end with _InvalidUri, _StreamUri and _StreamInvalidUri.
            serializer.WriteVersion(5);
            serializer.Write(_Uri);
            serializer.Write(_TreatTextureAsImage);
            serializer.Write(_ImagesUri);
            serializer.Write(_ImagesInvalidUri);
            serializer.Write(_TexturesUri);
            serializer.Write(_TexturesInvalidUri);
            serializer.Write(_MoviesUri);
            serializer.Write(_MoviesInvalidUri);
            serializer.Write(_ScenesUri);
            serializer.Write(_ScenesInvalidUri);
            serializer.Write(_TreatSoundAsAudio);
            serializer.Write(_AudioUri);
            serializer.Write(_AudioInvalidUri);
            serializer.Write(_SoundUri);
            serializer.Write(_SoundInvalidUri);
            serializer.Write(_LiveVideoOrdinal);
            serializer.Write(_LiveVideoInvalidUri);
            serializer.Write(_IsUriInvalid);
            // _UriChanged sits in the middle of the value fields; its position must stay in step
            // with the read order in Deserialize.
            serializer.Write(_UriChanged);
            serializer.Write(_GeometriesUri);
            serializer.Write(_GeometriesInvalidUri);
            serializer.Write(_PageUri);
            serializer.Write(_PageInvalidUri);
            serializer.Write(_InvalidUri);
            serializer.Write(_StreamUri);
            serializer.Write(_StreamInvalidUri);
        }

        /// <summary>
        /// Reads positionally in exactly the order Serialize writes, casting each object to the
        /// field's expected type.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // The version read here decides whether the three trailing fields are present in the
            // stream.
            byte version = deserializer.ReadVersion(5);
            _Uri = (VUri)deserializer.ReadObject();
            _TreatTextureAsImage = (VBoolean)deserializer.ReadObject();
            _ImagesUri = (VUri)deserializer.ReadObject();
            _ImagesInvalidUri = (VBoolean)deserializer.ReadObject();
            _TexturesUri = (VUri)deserializer.ReadObject();
            _TexturesInvalidUri = (VBoolean)deserializer.ReadObject();
            _MoviesUri = (VUri)deserializer.ReadObject();
            _MoviesInvalidUri = (VBoolean)deserializer.ReadObject();
            _ScenesUri = (VUri)deserializer.ReadObject();
            _ScenesInvalidUri = (VBoolean)deserializer.ReadObject();
            _TreatSoundAsAudio = (VBoolean)deserializer.ReadObject();
            _AudioUri = (VUri)deserializer.ReadObject();
            _AudioInvalidUri = (VBoolean)deserializer.ReadObject();
            _SoundUri = (VUri)deserializer.ReadObject();
            _SoundInvalidUri = (VBoolean)deserializer.ReadObject();
            _LiveVideoOrdinal = (VInt32)deserializer.ReadObject();
            _LiveVideoInvalidUri = (VBoolean)deserializer.ReadObject();
            _IsUriInvalid = (VBoolean)deserializer.ReadObject();
            _UriChanged = (VStaticEvent)deserializer.ReadObject();
            _GeometriesUri = (VUri)deserializer.ReadObject();
            _GeometriesInvalidUri = (VBoolean)deserializer.ReadObject();
            _PageUri = (VUri)deserializer.ReadObject();
            _PageInvalidUri = (VBoolean)deserializer.ReadObject();
            // Streams before version 5 stop after _PageInvalidUri.
            if (version >= 5)
            {
                _InvalidUri = (VUri)deserializer.ReadObject();
                _StreamUri = (VUri)deserializer.ReadObject();
                _StreamInvalidUri = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                // These get the same defaults as in the constructor, so the fields are never left
                // null after loading an older stream.
                _StreamUri = new VUri(BGroup.a, this);
                _StreamInvalidUri = new VBoolean(BGroup.a, this, true);
                _InvalidUri = new VUri(BGroup.a, this);
            }
        }
        #endregion

        #region Input/Output Overloads

        /// <summary>
        /// Only group A counts as input, so the routing in ValidateComponent2 runs only when one of
        /// the A-group settings needs validation.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A; } }

        /// <summary>
        /// Routes the current Uri into exactly one output (or none) and refreshes every output and
        /// flag on each pass. The groups passed to the base are widened with group a when anything
        /// changed.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                var uri = _Uri.Value;

                // The static Equals treats two nulls as equal and tolerates null on either side.
                // Because prev_uri is not serialized, the first validation after construction or
                // loading queues UriChanged whenever Uri is non-null.
                if (!Equals(uri, this.prev_uri))
                {
                    _UriChanged.EnqueueFire(EventArgs.Empty);
                }

                // Stored after the comparison, so the event fires once per distinct change, not on
                // every validation.
                this.prev_uri = uri;

                // The result is nullable; no value means the URI maps to no known pool, and then
                // only the stream-scheme check below can route it.
                var category = DataPoolManager.GetDataPool(uri);

                // All locals start null, and each switch branch assigns at most one of them;
                // whichever stay null mark their outputs invalid below.
                System.Uri imagesUri = null;
                System.Uri geometriesUri = null;
                System.Uri texturesUri = null;
                System.Uri moviesUri = null;
                System.Uri scenesUri = null;
                System.Uri audioUri = null;
                System.Uri soundUri = null;
                Int32? liveVideoOrdinal = null;
                Uri pageUri = null;
                System.Uri streamUri = null;

                if (category.HasValue)
                {
                    switch (category.Value)
                    {
                        // Fonts, Scripts, ImportAssets and any pool not listed share this branch,
                        // which accepts the URI only as a stream. For example, an http URI
                        // reported as Fonts ends up in streamUri.
                        case DataPool.Fonts:
                        case DataPool.Scripts:
                        case DataPool.ImportAssets:
                        default:
                            if (IsStreamUri(uri))
                                streamUri = uri;
                            break;

                        case DataPool.Images:
                            imagesUri = uri;
                            break;

                        case DataPool.Geometries:
                            geometriesUri = uri;
                            break;

                        case DataPool.Textures:
                            // TreatTextureAsImage moves a texture URI to the images output,
                            // leaving TexturesUri empty and TexturesInvalidUri true.
                            if (_TreatTextureAsImage.Value)
                                imagesUri = uri;
                            else
                                texturesUri = uri;
                            break;

                        case DataPool.Movies:
                            // A movie whose scheme is http, rtp or udp goes to the stream output
                            // instead of the movies output.
                            if (IsStreamUri(uri))
                                streamUri = uri;
                            else
                                moviesUri = uri;
                            break;

                        case DataPool.Scenes:
                            scenesUri = uri;
                            break;

                        case DataPool.Audio:
                            audioUri = uri;
                            break;

                        case DataPool.Sounds:
                            // TreatSoundAsAudio works like TreatTextureAsImage: a sound URI is
                            // published as audio, and the sound output stays empty.
                            if (_TreatSoundAsAudio.Value)
                                audioUri = uri;
                            else
                                soundUri = uri;
                            break;

                        case DataPool.VideoMonitor:
                            int liveVideoOrdianlValue;
                            // The ordinal is the whole absolute path with slashes trimmed from
                            // both ends. A path "/2" or "/2/" yields 2. A path "/cam/2" becomes
                            // "cam/2", which fails to parse, so liveVideoOrdinal stays null.
                            var segments = uri.AbsolutePath.Trim('/');
                            if (int.TryParse(segments, out liveVideoOrdianlValue))
                                liveVideoOrdinal = liveVideoOrdianlValue;
                            break;

                        case DataPool.Pages:
                            pageUri = uri;
                            break;

                    }
                }
                else if (IsStreamUri(uri))
                    streamUri = uri;

                // Compound |= on bool does not short-circuit, so every SetValue below runs even
                // after an earlier one reported a change; each return value is ORed into c.
                bool c = false;
                c |= _ImagesUri.SetValue(imagesUri);
                c |= _GeometriesUri.SetValue(geometriesUri);
                c |= _TexturesUri.SetValue(texturesUri);
                c |= _MoviesUri.SetValue(moviesUri);
                c |= _ScenesUri.SetValue(scenesUri);
                c |= _AudioUri.SetValue(audioUri);
                c |= _SoundUri.SetValue(soundUri);
                // A missing ordinal is stored as 0, so LiveVideoInvalidUri is what tells a parsed
                // 0 apart from no ordinal at all.
                c |= _LiveVideoOrdinal.SetValue(liveVideoOrdinal ?? 0);
                c |= _PageUri.SetValue(pageUri);
                c |= _StreamUri.SetValue(streamUri);

                c |= _ImagesInvalidUri.SetValue(imagesUri == null);
                c |= _GeometriesInvalidUri.SetValue(geometriesUri == null);
                c |= _TexturesInvalidUri.SetValue(texturesUri == null);
                c |= _MoviesInvalidUri.SetValue(moviesUri == null);
                c |= _ScenesInvalidUri.SetValue(scenesUri == null);
                c |= _AudioInvalidUri.SetValue(audioUri == null);
                c |= _SoundInvalidUri.SetValue(soundUri == null);
                c |= _LiveVideoInvalidUri.SetValue(liveVideoOrdinal == null);
                c |= _PageInvalidUri.SetValue(pageUri == null);
                c |= _StreamInvalidUri.SetValue(streamUri == null);

                // True when nothing received the URI: a null Uri, an unknown pool with a
                // non-stream scheme, a non-stream URI in the default branch, or an unparsable
                // live-video path.
                var isInvalid = imagesUri == null && geometriesUri == null && texturesUri == null && moviesUri == null && scenesUri == null && audioUri == null && soundUri == null && pageUri == null && streamUri == null && liveVideoOrdinal == null;
                c |= _IsUriInvalid.SetValue(isInvalid);

                // InvalidUri echoes the rejected input so it can be shown or bound; it is cleared
                // whenever some output accepted the URI.
                if (isInvalid)
                    c |= _InvalidUri.SetValue(uri);
                else
                    c |= _InvalidUri.SetValue(null);

                // Adding group a makes the base validation treat the outputs as changed, so
                // consumers bound to them pick up the new values.
                if (c)
                    groups |= BGroup.a;

            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Requires a non-null URI whose original string is non-empty and parses as absolute. Then
        /// the scheme, lower-cased, must equal an entry of Strm_Scheme exactly. "HTTP" passes as
        /// "http", but "https" fails because only whole-scheme matches count.
        /// </summary>
        private static bool IsStreamUri(Uri uri)
        {
            Uri tmp;
            if (uri != null && uri.OriginalString.Length > 0 && Uri.TryCreate(uri.OriginalString, UriKind.Absolute, out tmp))
            {
                var scheme = uri.Scheme.ToLowerInvariant();

                foreach (var s in Strm_Scheme)
                {
                    if (scheme.Equals(s))
                        return true;
                } 
            }

            return false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The editor attribute names a designer-side type by string, so a typo there cannot be
        /// caught when this class is compiled.
        /// </summary>
        [VCategory("Visual"), DefaultValue((string)null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [Sort(1, 0)]
        [DataPool(new DataPoolEx[] { DataPoolEx.Audio, DataPoolEx.Images, DataPoolEx.Geometries, DataPoolEx.Movies,
            DataPoolEx.Scenes, DataPoolEx.Sounds, DataPoolEx.Textures, DataPoolEx.VideoMonitor }, DataPoolFlags.AllowExternal)]
        public Uri Uri
        {
            get { return _Uri.Value; }
            // Setting the value only stores it; the derived outputs are updated at the next
            // ValidateComponent2 pass over group A.
            set { _Uri.SetValue(value); }
        }
        private VUri _Uri;

        /// <summary>
        /// Part of group A, so changing it is an input to the routing; it takes effect at the next
        /// validation, not immediately.
        /// </summary>
        protected VBoolean _TreatTextureAsImage;
        [VCategory("Visual"), DefaultValue(false)]
        [Sort(2, 0)]
        public bool TreatTextureAsImage
        {
            get { return _TreatTextureAsImage.Value; }
            set { _TreatTextureAsImage.SetValue(value); }
        }

        /// <summary>
        /// Part of group A as well; it decides at the next validation whether a sound URI goes to
        /// AudioUri or SoundUri.
        /// </summary>
        protected VBoolean _TreatSoundAsAudio;
        [VCategory("Visual"), DefaultValue(false)]
        [Sort(3, 0)]
        public bool TreatSoundAsAudio
        {
            get { return _TreatSoundAsAudio.Value; }
            set { _TreatSoundAsAudio.SetValue(value); }
        }

        /// <summary>
        /// Read-only output; true only when the last validation routed the URI nowhere.
        /// </summary>
        [VCategory("Visual"), VBindable(VBindableSupport.Source)]
        public bool IsUriInvalid
        {
            get { return _IsUriInvalid.Value; }
        }
        private VBoolean _IsUriInvalid;

        /// <summary>
        /// Holds the input URI only while IsUriInvalid is true, and null otherwise.
        /// </summary>
        [VCategory("Visual"), VBindable(VBindableSupport.Source)]
        public Uri InvalidUri
        {
            get { return _InvalidUri.Value; }
        }
        private VUri _InvalidUri;

        /// <summary>
        /// Every typed output pair below is written only by ValidateComponent2. At most one Uri
        /// output is non-null after a pass, and its paired flag is then the only false one.
        /// </summary>
        [VCategory("Images"), VBindable(VBindableSupport.Source)]
        public Uri ImagesUri
        {
            get { return _ImagesUri.Value; }
        }
        private VUri _ImagesUri;

        [VCategory("Images"), VBindable(VBindableSupport.Source)]
        public bool ImagesInvalidUri
        {
            get { return _ImagesInvalidUri.Value; }
        }
        private VBoolean _ImagesInvalidUri;

        [VCategory("Geometries"), VBindable(VBindableSupport.Source)]
        public Uri GeometriesUri
        {
            get { return _GeometriesUri.Value; }
        }
        private VUri _GeometriesUri;

        [VCategory("Geometries"), VBindable(VBindableSupport.Source)]
        public bool GeometriesInvalidUri
        {
            get { return _GeometriesInvalidUri.Value; }
        }
        private VBoolean _GeometriesInvalidUri;

        [VCategory("Textures"), VBindable(VBindableSupport.Source)]
        public Uri TexturesUri
        {
            get { return _TexturesUri.Value; }
        }
        private VUri _TexturesUri;

        [VCategory("Textures"), VBindable(VBindableSupport.Source)]
        public bool TexturesInvalidUri
        {
            get { return _TexturesInvalidUri.Value; }
        }
        private VBoolean _TexturesInvalidUri;

        [VCategory("Movies"), VBindable(VBindableSupport.Source)]
        public Uri MoviesUri
        {
            get { return _MoviesUri.Value; }
        }
        private VUri _MoviesUri;

        [VCategory("Movies"), VBindable(VBindableSupport.Source)]
        public bool MoviesInvalidUri
        {
            get { return _MoviesInvalidUri.Value; }
        }
        private VBoolean _MoviesInvalidUri;

        [VCategory("Scenes"), VBindable(VBindableSupport.Source)]
        public Uri ScenesUri
        {
            get { return _ScenesUri.Value; }
        }
        private VUri _ScenesUri;

        [VCategory("Scenes"), VBindable(VBindableSupport.Source)]
        public bool ScenesInvalidUri
        {
            get { return _ScenesInvalidUri.Value; }
        }
        private VBoolean _ScenesInvalidUri;

        [VCategory("Audio"), VBindable(VBindableSupport.Source)]
        public Uri AudioUri
        {
            get { return _AudioUri.Value; }
        }
        private VUri _AudioUri;

        [VCategory("Audio"), VBindable(VBindableSupport.Source)]
        public bool AudioInvalidUri
        {
            get { return _AudioInvalidUri.Value; }
        }
        private VBoolean _AudioInvalidUri;

        [VCategory("Sound"), VBindable(VBindableSupport.Source)]
        public Uri SoundUri
        {
            get { return _SoundUri.Value; }
        }
        private VUri _SoundUri;

        [VCategory("Sound"), VBindable(VBindableSupport.Source)]
        public bool SoundInvalidUri
        {
            get { return _SoundInvalidUri.Value; }
        }
        private VBoolean _SoundInvalidUri;


        /// <summary>
        /// Zero both when no live-video URI was routed and when the path held "0"; check
        /// LiveVideoInvalidUri to tell them apart.
        /// </summary>
        [VCategory("LiveVideo"), VBindable(VBindableSupport.Source)]
        public int LiveVideoOrdinal
        {
            get { return _LiveVideoOrdinal.Value; }
        }
        private VInt32 _LiveVideoOrdinal;

        [VCategory("LiveVideo"), VBindable(VBindableSupport.Source)]
        public bool LiveVideoInvalidUri
        {
            get { return _LiveVideoInvalidUri.Value; }
        }
        private VBoolean _LiveVideoInvalidUri;

        [VCategory("Page"), VBindable(VBindableSupport.Source)]
        public Uri PageUri
        {
            get { return _PageUri.Value; }
        }
        private VUri _PageUri;

        [VCategory("Page"), VBindable(VBindableSupport.Source)]
        public bool PageInvalidUri
        {
            get { return _PageInvalidUri.Value; }
        }
        private VBoolean _PageInvalidUri;

        [VCategory("Stream"), VBindable(VBindableSupport.Source)]
        public Uri StreamUri
        {
            get { return _StreamUri.Value; }
        }
        private VUri _StreamUri;

        [VCategory("Stream"), VBindable(VBindableSupport.Source)]
        public bool StreamInvalidUri
        {
            get { return _StreamInvalidUri.Value; }
        }
        private VBoolean _StreamInvalidUri;
        #endregion

        #region Events

        private VStaticEvent _UriChanged;

        #endregion

        #region IManagedCategories Members

        /// <summary>
        /// Always true, so the grid uses the order from GetSortedCats.
        /// </summary>
        public bool CanSort
        {
            get { return true; }
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This method returns an array and shall therefore be implemented as method!")]
        public string[] GetSortedCats()
        {
            return SORTED;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This method returns an array and shall therefore be implemented as method!")]
        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Entries are lower case because IsStreamUri lower-cases the scheme before comparing it
        /// with Equals.
        /// </summary>
        [Localizable(false)]
        private static List<string> Strm_Scheme = new List<string>  { "http", "rtp", "udp" };

        /// <summary>
        /// Names must match the VCategory strings on the properties above exactly; a category left
        /// out of this list is not placed by it.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED = { "Visual", "Images", "Textures", "Movies", "Stream", "LiveVideo", "Audio", "Sound", "Geometries", "Scenes", "Page" };
        /// <summary>
        /// Last input seen by ValidateComponent2, used only to decide whether to queue UriChanged;
        /// it is not serialized.
        /// </summary>
        private Uri prev_uri;
    }
}
