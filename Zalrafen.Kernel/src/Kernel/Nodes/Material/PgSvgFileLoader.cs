/*
 * Loads an SVG document from a URI member and supplies it as the Document the base loader class
 * works with. CreateMembers builds the File and AutoUpdate members, and CreateHelpers builds an
 * asynchronous helper that builds its parameter set from the current File and AutoUpdate values.
 * Validate asks that helper to load again when group A is flagged, and adds group B when the
 * helper returns true, before passing on to the base. Serialization writes version 2 with File and
 * then AutoUpdate. The File URI also takes part in resource URI listing and replacement.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Zalrafen.ImageProc;
using static Zalrafen.ImageProc.SvgToTexture;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgSvgFileLoader : PgSvgLoader
    {
        #region Properties

        #region File

        protected VUri _File;

        [VBindable]
        [VCategory("Drawing")]
        [System.ComponentModel.DefaultValue(null)]
        [System.ComponentModel.Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        [DataPool(DataPoolEx.Images_Vectors, DataPoolFlags.KeyIsPool)]
        [Sort(1)]
        public Uri File { get { return _File.Value; } set { _File.SetValue(value); } }

        public VUri FileProperty { get { return _File; } }


        #endregion

        #region AutoUpdate

        protected VBoolean _AutoUpdate;

        [VCategory("Drawing")]
        [System.ComponentModel.DefaultValue(false)]
        [Zalrafen.Kernel.CModel.Sort(23)]
        public bool AutoUpdate
        {
            // When withSize is false the getter reads false whatever value is stored, and the
            // setter ignores every write, so AutoUpdate only has an effect on the sized variant.
            get
            {
                if (!withSize)
                    return false;

                return _AutoUpdate.Value;
            }
            set
            {
                if (withSize)
                    _AutoUpdate.SetValue(value);
            }
        }
        #endregion
        #endregion

        #region Extraction
        public override MemberExtractionType CanExtract
        {
            get
            {
                return MemberExtractionType.Content;
            }
        }

        public override MemberExtraction Extraction
        {
            get
            {

                // The lambda names the extracted node after the file name without its extension. A
                // missing File or a non-matching group gives a null path, and
                // GetFileNameWithoutExtension returns null for that.
                return 
                    new PgToPgHostNodeExtraction(
                        typeof(PgTextureProperty),
                        "Texture",
                        typeof(SvgToTexture),
                        (PropertyGroup pg) => System.IO.Path.GetFileNameWithoutExtension((pg as PgSvgFileLoader)?.File?.AbsolutePath),
                                           "Loader",
                                           "Texture"
                   );
            }
        }

        #endregion
        #region ASyncLoading

        /// <summary>
        /// Holds the loaded resource. It is created in CreateHelpers and disposed in
        /// DisposeHelpers, so Document is null outside that span.
        /// </summary>
        ASyncHelper<VResSvgDocument, SvgDocPS> loader;

        #endregion
        #region CanResize, ContentSize

        public override string StaticName { get { return DN; } }

        public override string DisplayName
        {
            get
            {                                
                // A null File shows an empty display name rather than a converted string.
                if (File == null)
                    return "";
                
                return UriExTypeConverter.Singleton.ConvertToInvariantString(File);
            }
        }
        #endregion

        #region MigrateFrom

        protected override bool MigrateFrom(string srcNS, string name)
        {
            // For any other member name, or any other source namespace, the method returns true.
            if (srcNS.Contains("PgTextureLoader") || srcNS.Contains("PgTextureAnimationLoader") || srcNS.Contains("PgTextureStripLoader"))
            {
                // Do not write  the SVG into anything but the File, so it can be converted to external URI later
                if (name == "File")
                    return false;
            }

            return true;
        }

        #endregion

        #region General

        public override void ExposeToSolidLayer()
        {
            // AutoUpdate is only exposed when withSize is true, which matches the getter and
            // setter that ignore it otherwise.
            _File.Expose(null, "Layer");
            if (withSize)
                _AutoUpdate.Expose(null, "Layer");           

            base.ExposeToSolidLayer();
        }
        #endregion

        #region Constructors

        
        /// <summary>
        /// Passes withSize as false, so instances built through this constructor hide AutoUpdate,
        /// and it always reads false.
        /// </summary>
        public PgSvgFileLoader(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset, false) { }

        protected PgSvgFileLoader(IGroupProperty groupProperty, PropertyGroupPreset preset, bool withSize) : base(groupProperty, preset, withSize) 
        {
            if (!withSize)
                _AutoUpdate.Hidden = true;
        }
        #endregion

        #region BuildIn Serialization

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _File = new VUri(BGroup.A, Component);
            // A new loader starts out pointing at an internal image rather than at no file.
            _File.Value = UriEx.FromAbsoluteUri("internal://Images/zalrafen.svg");
            _File.Favored = true;

            _AutoUpdate = new VBoolean(BGroup.A, Component, false);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);

            serializer.Write(_File);
            serializer.Write(_AutoUpdate);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The read order has to mirror Serialize: the base data, then the version, then File,
            // then AutoUpdate.
            Int32 v = deserializer.ReadVersion(2);

            _File = (VUri)deserializer.ReadObject();

            // Version 1 streams carry no AutoUpdate, so a fresh member defaulting to false is
            // built in its place.
            _AutoUpdate = v >= 2 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, Component, false);

            
        }
        #endregion

        #region GetResourceURIs

        public override void GetResourceURIs(UriManager uriManager, object context, List<Uri> fillMe)
        {
            base.GetResourceURIs(uriManager, context, fillMe);
            
            // Only a File whose URI the member reports as serializable is added to the list.
            if (_File != null && _File.ShouldSerializeUri())
                fillMe.Add(_File.Value);            
        }

        public override void ReplaceResourceURI(Uri oldUri, Uri newUri)
        {
            // Replacement happens only when File is not bound and its value equals oldUri. A null
            // value compares as false, so nothing changes.
            if (!_File.IsBound && (_File.Value?.Equals(oldUri) ?? false))
            {
                _File.SetValue(newUri);
                // Invalidating the member's group flags it for the next Validate, which makes the
                // helper load the new URI.
                Invalidate(_File.BGroup);                   
            }
        }
        #endregion

        #region GetContentSize

        public override bool GetContentAspect(LayoutEngine layout, out float w, out float h)
        {
            // This flag is set from the layout mode before the document is checked, so it is
            // updated even when the method returns false.
            layout.layoutIsImage = (layout.dynamicLayout != LayoutEngine.DynamicLayout.Off);

            var svgDoc = Document?.SvgDocument;
            // When the helper has no resource, the size is reported as 0 by 0 and the method
            // returns false.
            if (svgDoc != null)
            {
                var size = SvgTools.GetSize(svgDoc);
                w = size.Width;
                h = size.Height;
                return true;
            }
            else
            {
                w = 0;
                h = 0;
                return false;
            }
        }
        #endregion

        #region Get/SetFromFileTexture

        protected override VResSvgDocument Document
        {
            get { return loader?.Resource; }
        }

        SvgDocPS CreatePS(bool isAsync)
        {
            // The File and AutoUpdate values are read when the helper calls this method.
            // AutoUpdate is false here whenever withSize is false.
            return new SvgDocPS(_File.Value, isAsync, AutoUpdate);
        }

        protected override void CreateHelpers()
        {
            // The helper is tied to group A, which is the group that the File and AutoUpdate
            // members are created in.
            loader = new ASyncHelper<VResSvgDocument, SvgDocPS>(
                this, 
                BGroup.A, 
                CreatePS,
                SvgDocRG.Singleton);

            base.CreateHelpers();
        }

        protected override void DisposeHelpers()
        {
            // The helper is released before the base helpers are disposed, in the reverse order of
            // CreateHelpers.
            loader.Dispose();
            base.DisposeHelpers();
        }

        #endregion

        #region Validate

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // The load is only attempted when group A is among the flagged groups. Adding B passes
            // the change on to the steps that depend on the document.
            if (groups.HasFlag(BGroup.A))
                if (loader.Validate(renderer, ASync))
                    groups |= BGroup.B;            

            base.Validate(renderer, device, ref groups);
        }
        #endregion

        /// <summary>
        /// File is the member offered for editing by default.
        /// </summary>
        public override IMember DefaultEditMember { get { return _File; } }
    }
}
