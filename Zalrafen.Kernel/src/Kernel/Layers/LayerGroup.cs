/*
 * Implements a group layer that can hold sub layers, has one output link list and carries a pixel
 * space property in group B whose preset can redefine the layout resolution. When the preset
 * changes to a redefinition while the layout is pixel based, the redefinition takes the layout's
 * width and height. DoLayout then writes the redefinition's size, or otherwise the pixel layout's
 * size, into the layout engine's layer resolution. The property is serialized from format version
 * 5 on; streams without it get a default property in OnDeserialization, which also reattaches the
 * preset handler. Resource URIs are collected from, and replaced in, the property groups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class LayerGroup : BaseLayer, IUriLoader
    {
        protected VGroupProperty<LayerPixelSpace> _PixelSpace;

        internal override bool IsSupportedBlendMode(LayerBlending.BlendModes flag)
        {
            return true;
        }

        public override string Description
        {
            get { return SR.Layer_Description_Group; }
        }

        public override bool CanNavigateToContent
        {
            get { return false; }
        }

        public override bool HasSubLayers
        {
            get { return true; }
        }

        public override bool CanAddLayersIntern
        {
            get { return true; }
        }

        public LayerGroup(VSite site, string name)
            : base(site, name)
        {
            LinkLists.CreateLinkList("@Out", -1);
            {
                this._PixelSpace = new VGroupProperty<LayerPixelSpace>(this, BGroup.B);
                // OnDeserialization attaches this handler again for deserialized instances.
                this._PixelSpace.PresetChanged += OnPixelSpacePresetChanged;
            }
            Blending.Mode = LayerBlending.BlendModes.Normal;
            __RefreshProperties();
        }

        [VBindable(VBindableSupport.None)]
        [PropertyGroupOptionAttribute("No change", typeof(LayerPixelSpaceRedefinition))]
        public LayerPixelSpace PixelSpace
        {
            get { return this._PixelSpace.Value; }
            set { _PixelSpace.SetValue(value); }
        }

        //serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 5 is the format that adds the pixel space property.
            serializer.WriteVersion(5);
        
            serializer.Write(_PixelSpace);
        }

        //deserialization
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // PeekVersion does not consume the version, and a version-4 stream returns here
            // without reading it, so the property stays null until OnDeserialization creates a
            // default.
            byte peekVersion = deserializer.PeekVersion();
            if (peekVersion == 4)
                return;

            byte version = deserializer.ReadVersion(5);
            // Versions below 5 likewise leave the property null.
            if (version >= 5)
                this._PixelSpace = (VGroupProperty<LayerPixelSpace>)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Streams without the property get a fresh default, and the property set is refreshed
            // to include it.
            if (this._PixelSpace == null)
            {
                this._PixelSpace = new VGroupProperty<LayerPixelSpace>(this, BGroup.B);
                this.__RefreshProperties();
            }
            this._PixelSpace.PresetChanged += OnPixelSpacePresetChanged;
        }

        public T SetPixelSpaceProperty<T>(bool setNull = false)
            where T : LayerPixelSpace
        {
            // Selects the preset of type T, or clears it when setNull is true; the result is cast
            // to T, which throws if SelectPreset returns some other type.
            return (T)this._PixelSpace.SelectPreset(setNull ? null : typeof(T));
        }

        public void OnPixelSpacePresetChanged(object sender, VGroupProperty<LayerPixelSpace>.PresetChangedEventArgs e)
        {
            // For example, switching to a redefinition while the pixel layout is 800 by 600 starts
            // the redefinition at 800 by 600.
            if (e.NewValue is LayerPixelSpaceRedefinition && Layout is LayerLayoutPixels)
            {
                ((LayerPixelSpaceRedefinition)e.NewValue).Width = ((LayerLayoutPixels)this.Layout).Width;
                ((LayerPixelSpaceRedefinition)e.NewValue).Height = ((LayerLayoutPixels)this.Layout).Height;
            }
        }

        public override void DoLayout(LayoutEngine layoutEngine)
        {
            base.DoLayout(layoutEngine);

            // A redefinition takes precedence over the layout; with neither a redefinition nor a
            // pixel layout, the resolution is left as the base layout set it.
            if (this._PixelSpace.Value is LayerPixelSpaceRedefinition)
            {
                LayerPixelSpaceRedefinition pixel = (LayerPixelSpaceRedefinition)this._PixelSpace.Value;
                {
                    layoutEngine.layerResolution.x = pixel.Width;
                    layoutEngine.layerResolution.y = pixel.Height;
                }
            }
            else
            {
                if (this.Layout is LayerLayoutPixels)
                {
                    LayerLayoutPixels pixel = (LayerLayoutPixels)this.Layout;

                    layoutEngine.layerResolution.x = pixel.Width;
                    layoutEngine.layerResolution.y = pixel.Height;
                }
            }
        }

        #region IUriLoader Members

        public Uri[] GetURIs(UriManager uriManager, object context)
        {
            List<Uri> uris = new List<Uri>();
            GetResourceURIsFromPropertyGroups(uriManager, context, uris);
            return uris.ToArray();
        }

        /// <summary>
        /// Always reports success; the URIs are replaced only when test is false.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            // In test mode nothing is changed, so a caller can probe before committing.
            if (!test)
                ReplaceURIsInPropertyGroups(oldUri, newUri);
            return true;
        }

        #endregion
    }
}
