/*
 * Represents a movie source addressed by frame rather than by time. It stores a file URI, a
 * settable frame index and a read-only frame count, and it inherits movie size and picture
 * adjustments from QuicktimeBase. Its own three values are serialized after the base data under
 * version 1. The file URI is handed to the URI loader, and the tool tip shows the file's local
 * path when one is set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Video
{
    [MetaData]
    public class QuicktimeAnimation : QuicktimeBase, IDynamicIcon, IUriLoader
    {
        #region Members

        /// <summary>
        /// Property accessors dereference these wrappers without a null check, so they must be
        /// populated (in the shown code, by Deserialize) before any property is read.
        /// </summary>
        private VInt32 _FrameCount;
        private VUri _File;
        private VInt32 _Frame;

        #endregion

        #region Platform

        /// <summary>
        /// Widens the base class's empty input set to groups A, B, C and Z.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B | BGroup.C | BGroup.Z; }
        }

        /// <summary>
        /// Replaces the base value of BGroup.None; QuicktimeMovie returns B here instead of C.
        /// </summary>
        protected override BGroup VisualBGroup
        {
            get { return BGroup.C; }
        }

        #endregion

        #region Con-/Destructors

        public QuicktimeAnimation(VSite site, string name)
            : base(site, name)
        {
        }

        #endregion

        #region Movie

        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [Sort(1)]
        public int FrameCount
        {
            // There is no setter, so bindings can read the count but cannot drive it.
            get { return _FrameCount.Value; }
        }

        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The version tag comes after the base data, so the base class's fields precede it in
            // the stream.
            serializer.WriteVersion(1);

            serializer.Write(_File);
            serializer.Write(_Frame);
            serializer.Write(_FrameCount);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            // Reads must follow the write order in Serialize (file, frame, count). Swapping file
            // and frame would fail the cast, and swapping frame and count would silently exchange
            // their values because both are VInt32.
            _File = (VUri) deserializer.ReadObject();
            _Frame = (VInt32) deserializer.ReadObject();
            _FrameCount = (VInt32) deserializer.ReadObject();
        }

        #endregion

        #region Movie

        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof (UITypeEditor))]
        [DataPool(DataPoolEx.Movies, DataPoolFlags.CheckForExistance)]
        [Sort(1)]
        public Uri File
        {
            get { return _File.Value; }
            set { _File.SetValue(value); }
        }

        [VBindable]
        [VCategory("Movie")]
        [DefaultValue(0)]
        [MinMax(0)]
        public int Frame
        {
            get { return _Frame.Value; }
            // MinMax(0) bounds the value for editors, but the setter itself forwards the value
            // unchanged to SetValue.
            set { _Frame.SetValue(value); }
        }

        #endregion

        #region Platform

        Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(GetType());
        }

        #endregion

        #region IUriLoader

        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            // Returns null, not an empty array, when there is no file wrapper or it reports
            // nothing to serialize; otherwise it returns a one-element array holding the current
            // URI.
            if ((_File == null) || !_File.ShouldSerializeUri())
                return null;

            return new[] {_File.Value};
        }

        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            // Returns false for every input, whatever the test flag.
            return false;
        }

        #endregion

        #region IToolTip

        public override string GetToolTip()
        {
            // With a file set, the tool tip is its LocalPath; otherwise it falls back to the base
            // text.
            if (_File.Value != null)
                return _File.Value.LocalPath;

            return base.GetToolTip();
        }

        #endregion
    }
}
