/*
 * Holds the six option sections. The constructor fills them with clones of each section's DEFAULT.
 * CopyFrom copies values into the existing section objects, and Clone copies into a fresh default
 * set. Load and Save pass the whole object through VBinaryFormatter. Serialize and Deserialize
 * write and read a version record followed by the six sections in one fixed order.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Shared
{
    /// <summary>
    /// The Designer's options (Tools/Options): one CFG_ section per page. The config form lists the
    /// browsable properties whose type carries a ConfigEntryAttribute; MainForm loads and saves the
    /// whole set through DesignIO's DesignerOptions stream.
    /// </summary>
    public class DesignerConfig : IConfiguration
    {
        /// <summary>
        /// Reset replaces these objects, while CopyFrom keeps them and copies values in, so a
        /// reference taken before a Reset still points to the old section.
        /// </summary>
        CFG_General cfgGeneral;
        CFG_Layout cfgLayout;
        CFG_LoadSave cfgLoadSave;
        CFG_TreeEdit cfgTreeEditors;
        CFG_Toolbox cfgToolbox;
        CFG_TextEdit cfgTextEdit;

        public DesignerConfig()
        {
            // Every section becomes a private clone, so editing options never changes the shared
            // DEFAULT instances.
            Reset();
        }

        public CFG_General General { get { return cfgGeneral; } set { cfgGeneral = value; } }
        public CFG_Layout Layout { get { return cfgLayout; } set { cfgLayout = value; } }
        public CFG_LoadSave LoadSave { get { return cfgLoadSave; } set { cfgLoadSave = value; } }
        public CFG_TreeEdit TreeEditors { get { return cfgTreeEditors; } set { cfgTreeEditors = value; } }
        public CFG_Toolbox Toolbox { get { return cfgToolbox; } set { cfgToolbox = value; } }
        public CFG_TextEdit TextEdit { get { return cfgTextEdit; } set { cfgTextEdit = value; } }

        public static DesignerConfig Load(Stream stream)
        {
            VBinaryFormatter formatter = new VBinaryFormatter();
            // If the stream holds any other type, the cast throws InvalidCastException.
            return (DesignerConfig)formatter.Deserialize(stream);
        }

        public void Save(Stream stream)
        {
            VBinaryFormatter formatter = new VBinaryFormatter();
            // Writes from the stream's current position; the stream is not closed here.
            formatter.Serialize(stream, this);
        }

        #region IConfiguration Members

        public void CopyFrom(IConfiguration config)
        {
            // A config that is null or not a DesignerConfig leaves dc null, so every section gets
            // CopyFrom(null); the section classes decide what that does.
            DesignerConfig dc = config as DesignerConfig;

            this.cfgGeneral.CopyFrom(dc?.cfgGeneral);
            this.cfgLayout.CopyFrom(dc?.cfgLayout);
            this.cfgLoadSave.CopyFrom(dc?.cfgLoadSave);
            this.cfgTreeEditors.CopyFrom(dc?.cfgTreeEditors);
            this.cfgToolbox.CopyFrom(dc?.cfgToolbox);
            this.cfgTextEdit.CopyFrom(dc?.cfgTextEdit);
        }

        public void Reset()
        {
            // Clone's result is cast back to the section type.
            this.cfgGeneral = (CFG_General)CFG_General.DEFAULT.Clone();
            this.cfgLayout = (CFG_Layout)CFG_Layout.DEFAULT.Clone();
            this.cfgLoadSave = (CFG_LoadSave)CFG_LoadSave.DEFAULT.Clone();
            this.cfgTreeEditors = (CFG_TreeEdit)CFG_TreeEdit.DEFAULT.Clone();
            this.cfgToolbox = (CFG_Toolbox)CFG_Toolbox.DEFAULT.Clone();
            this.cfgTextEdit = (CFG_TextEdit)CFG_TextEdit.DEFAULT.Clone();
        }

        public IConfiguration Clone()
        {
            // The constructor already gives the copy its own default section clones, and CopyFrom
            // only fills their values, so the copy holds none of this object's section instances.
            DesignerConfig res = new DesignerConfig();
            res.CopyFrom(this);
            return res;
        }

        #endregion

        #region IVSerializable Members

        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            // Deserialize reads the sections in this order.
            serializer.WriteVersion(1, Zalrafen2008.R5_13, "Designer.Options");

            // Reading is purely by position, so a section added here must go at the same place in
            // Deserialize; a changed order would cast a section to the wrong type when an existing
            // options stream is read.
            serializer.Write(this.cfgGeneral);
            serializer.Write(this.cfgLayout);
            serializer.Write(this.cfgLoadSave);
            serializer.Write(this.cfgTreeEditors);
            serializer.Write(this.cfgToolbox);
            serializer.Write(this.cfgTextEdit);
        }

        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);

            // Each read replaces the section object outright, so the defaults set by the
            // constructor are dropped in favour of the stream's sections.
            this.cfgGeneral = (CFG_General)deserializer.ReadObject();
            this.cfgLayout = (CFG_Layout)deserializer.ReadObject();
            this.cfgLoadSave = (CFG_LoadSave)deserializer.ReadObject();
            this.cfgTreeEditors = (CFG_TreeEdit)deserializer.ReadObject();
            this.cfgToolbox = (CFG_Toolbox)deserializer.ReadObject();
            this.cfgTextEdit = (CFG_TextEdit)deserializer.ReadObject();
        }

        #endregion
    }
}
