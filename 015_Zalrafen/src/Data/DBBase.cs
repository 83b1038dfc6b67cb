/*
 * Abstract component base that adds no values of its own; its only contribution to the serialized
 * form is a version marker written after the base data.
 */
#region Using directives

using System;
using System.Drawing.Design;

using System.Runtime.Serialization;

using Microsoft.DirectX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
#endregion

namespace Zalrafen.Data
{
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.CModel;

    public abstract class DBBase : VComponent
    {
        protected override VEdition Edition => VEdition.BASIC;

        public DBBase(VSite site, String name) : base(site, name)
        {
        }

        #region ==================== Serialisation ====================

        /// <summary>
        /// Writes version 0 after the base data; an override that calls this first writes its own
        /// data after the marker.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            const byte VERSION = 0;
            serializer.WriteVersion(VERSION);
        } // Serialize

        /// <summary>
        /// Reads back the version 0 marker written by Serialize, in the same position after the
        /// base data.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(0);
        } // Deserialize

        #endregion
    } // class DBBase
} // namespace
