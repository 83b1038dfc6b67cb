/*
 * Describes layer kinds by a metadata key and a runtime type, and builds layers from them.
 * CreateLayer either asks an IComponentAlias instance of that type to produce the layer or calls
 * the type's constructor with the site and name. Presets pair a key with an action run on a layer.
 * Equality compares type and key, while hashing uses only the type, so equal descriptors still
 * hash alike.
 */
using Zalrafen.Kernel.CModel;
using System;
using System.ComponentModel;

namespace Zalrafen.Kernel.Layers
{
    public class LayerPresetDescriptor
    {
        public string MetaDataKey { get; private set; }
        public Action<BaseLayer> ApplyAction { get; private set; }

        public LayerPresetDescriptor([Localizable(false)] string metaDataKey, Action<BaseLayer> applyAction)
        {
            this.MetaDataKey = metaDataKey;
            this.ApplyAction = applyAction;
        }
    }

    public class LayerTypeDescriptor
    {
        public string MetaDataKey { get; private set; }
        public Type LayerType { get; set; }
        public LayerPresetDescriptor[] Presets { get; set; }

        public LayerTypeDescriptor([Localizable(false)] string metaDataKey)
        {
            this.MetaDataKey = metaDataKey;
        }

        /// <summary>
        /// LayerType must be set first; a non-alias type needs a public constructor taking a site
        /// and a name, or Activator throws.
        /// </summary>
        public BaseLayer CreateLayer(VSite site, string name)
        {
            if (typeof(IComponentAlias).IsAssignableFrom(this.LayerType))
            {
                var alias = (IComponentAlias)Activator.CreateInstance(this.LayerType);
                return (BaseLayer)(object)alias.CreateInstance(site, name);
            }
            else
            {
                return (BaseLayer)Activator.CreateInstance(this.LayerType, site, name);
            }
        }

        public override int GetHashCode()
        {
            // A descriptor without a type hashes to zero.
            if (this.LayerType == null) return 0;
            return this.LayerType.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Null returns false here.
            if (!(obj is LayerTypeDescriptor)) return false;
            var ltd = (LayerTypeDescriptor)obj;

            return this.LayerType == ltd.LayerType && this.MetaDataKey == ltd.MetaDataKey;
        }
    }
}
