/*
 * Holds a list of URIs and reports them through IUriLoader, with the Active flag deciding whether
 * they are reported outside the optimization pass. The list and the flag are the only state;
 * Serialize and Deserialize write and read them in one fixed order under version 1. The component
 * never accepts a replacement URI and reports itself as excluded from optimization for the Misc
 * reason.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.Runtime.Serialization;

namespace Zalrafen.Data
{
    using Properties = global::SR;

    [CustomVerbs("Zalrafen.Designer.Wizards.ResourceLinkCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData(typeof(Properties), "38.4Data,tools,scene")]
    public class ResourceLinker : VComponent, IUriLoader, IDoNotOptimize
    {
        public UriCollection uriCollection;

        protected VBoolean _Active;

        protected override BGroup InputGroups { get { return BGroup.A; } }

        public ResourceLinker(VSite site, string name)
            : base(site, name)
        {
            uriCollection = new UriCollection();
            _Active = new VBoolean(BGroup.A, this, true);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads the version, the collection and the flag in this same order, so a
            // new field has to be added at the same position in both methods.
            serializer.WriteVersion((byte)1);
            serializer.Write(uriCollection);
            serializer.Write(_Active);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion((byte)1);
            uriCollection = (UriCollection)deserializer.ReadObject();
            _Active = (VBoolean)deserializer.ReadObject();
        }


        #region UriLoader Members

        [VCategory("Active")]
        [System.ComponentModel.DefaultValue(true)]
        [VBindable(VBindableSupport.None)]
        public bool Active { get { return _Active.Value; } set { _Active.SetValue(value); } }

        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            // During the optimization pass the list is returned even when Active is false; only
            // other contexts honour the flag.
            if (context == VModule.OptimizationContext)
            {
                // A null collection yields null instead of an empty array in both branches.
                if (uriCollection == null) return null;
                return uriCollection.ToArray();
            }
            if (uriCollection == null || !_Active.Value) return null;
            return uriCollection.ToArray();
        }

        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            // Reports that the URI was not replaced, whether or not test is set, and leaves
            // uriCollection unchanged.
            return false;
        }

        #endregion

        #region IDoNotOptimize Members

        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Misc;
        }

        #endregion
    }
}
