using System;
using System.ComponentModel;
using System.Collections;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys
{
	[CustomVerbs("Zalrafen.Designer.Wizards.RenderPassesCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	[MetaDataAttribute()]
	public abstract class RenderPassBase : VSingleLinkable
	{
        protected System.Collections.Hashtable previousSetters;


        public RenderPassBase(VSite site, string name)
		:base(site, name)
		{
		}
            
        /// <summary>
        /// Returns BGroup.None, so a render pass declares no input groups to its linkable base.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.None;
            }
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 is written after the base data, and Deserialize reads the same version at
            // the same point, so both numbers must change together.
            serializer.WriteVersion(2);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // This read must follow base.Deserialize to match the order in which Serialize writes.
            deserializer.ReadVersion(2);
        }

        /// <summary>
        /// Each concrete pass supplies its own conversion from an Int32 to a value object.
        /// </summary>
        protected abstract object FromInt32(Int32 value);

        protected string[] _deser_Names;
        protected object[] _deser_Values;


        /// <summary>
        /// Empty by default, so only derived passes that override it do any cleanup.
        /// </summary>
        public virtual void Cleanup()
        {
        }
    }
}
