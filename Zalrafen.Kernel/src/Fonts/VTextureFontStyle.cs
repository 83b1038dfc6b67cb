/*
 * Holds a font style built from up to three optional texture effects, front, main and shadow, on
 * top of the quality kept by the base style. The same three slots are written and read in four
 * ways: binary serialization, XML, a comma-separated text form parsed by ParseInternal and
 * produced by ToString, and cloning. Property setters bracket each change with BeginUpdate and
 * EndUpdate. Constructors, FromXML and ParseInternal assign the fields directly instead; the
 * constructors and FromXML then call OnUpdate once. Equality and hashing combine the base result
 * with the three effects.
 */
using System;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Zalrafen.Fonts
{
    using Xml = System.Xml;

    /// <summary>
    /// The designer control and editor interface are named by assembly-qualified strings rather
    /// than by type references.
    /// </summary>
    [System.ComponentModel.Editor("Zalrafen.Designer.Fonts.VTextureFontStyleControl, Zalrafen.Designer", "Zalrafen.Designer.Fonts.IFontStyleEditor, Zalrafen.Designer")]
    public class VTextureFontStyle : VFontStyle
    {
        /// <summary>
        /// Each effect slot may be null, meaning the slot is disabled: ToXML writes no element for
        /// it and ToString prints an empty field.
        /// </summary>
        ITextureFontEffect frontEffect;
        ITextureFontEffect mainEffect;
        ITextureFontEffect shadowEffect;

        /// <summary>
        /// Any clone that is not already a VTextureFontStyle is replaced by a new one. Each
        /// non-null effect is set to its own Clone() result and null stays null. The base class
        /// then fills in its part, and its result is returned.
        /// </summary>
        protected override VFontProperties CloneInternal(VFontProperties clone)
        {
            if (!(clone is VTextureFontStyle))
                clone = new VTextureFontStyle();

            ((VTextureFontStyle)clone).frontEffect = frontEffect == null ? null : frontEffect.Clone();
            ((VTextureFontStyle)clone).mainEffect = mainEffect == null ? null : mainEffect.Clone();
            ((VTextureFontStyle)clone).shadowEffect = shadowEffect == null ? null : shadowEffect.Clone();


            return base.CloneInternal(clone);
        }

        public ITextureFontEffect FrontEffect
        {
            get
            {
                return frontEffect;
            }
            set
            {
                // The != test on an interface compares references, so setting the same instance
                // again does nothing. A different instance that compares equal still runs the
                // BeginUpdate/EndUpdate pair.
                if (frontEffect != value)
                {
                    BeginUpdate();
                    frontEffect = value;
                    EndUpdate();
                }
            }
        }
        public ITextureFontEffect MainEffect
        {
            get
            {
                return mainEffect;
            }
            set
            {
                if (mainEffect != value)
                {
                    BeginUpdate();
                    mainEffect = value;
                    EndUpdate();
                }
            }
        }
        public ITextureFontEffect ShadowEffect
        {
            get
            {
                return shadowEffect;
            }
            set
            {
                if (shadowEffect != value)
                {
                    BeginUpdate();
                    shadowEffect = value;
                    EndUpdate();
                }
            }
        }
        /// <summary>
        /// Always TextureStyle for this class, whatever effects are set.
        /// </summary>
        public override VFontPresetType PresetType
        {
            get { return VFontPresetType.TextureStyle; }
        }

        /// <summary>
        /// Initializes a new instance of the VTextureFontStyle class.
        /// </summary>
        public VTextureFontStyle()
            : this(VFontQuality.Medium, null, null, null)
        { }
        /// <summary>
        /// Initializes a new instance of the VTextureFontStyle class.
        /// </summary>
        /// <param name="quality">The new Quality value.</param>
        public VTextureFontStyle(VFontQuality quality)
            : this(quality, null, null, null)
        { }
        /// <summary>
        /// Initializes a new instance of the VTextureFontStyle class.
        /// </summary>
        /// <param name="quality">The new Quality value.</param>
        /// <param name="mainEffect">The value of the MainEffect.</param>
        public VTextureFontStyle(VFontQuality quality, ITextureFontEffect mainEffect)
            : this(quality, mainEffect, null, null)
        { }
        /// <summary>
        /// Initializes a new instance of the VTextureFontStyle class.
        /// </summary>
        /// <param name="quality">The new Quality value.</param>
        /// <param name="mainEffect">The value of the MainEffect.</param>
        /// <param name="shadowEffect">The value of the ShadowEffect.</param>
        public VTextureFontStyle(VFontQuality quality, ITextureFontEffect mainEffect, ITextureFontEffect shadowEffect)
            : this(quality, mainEffect, shadowEffect, null)
        { }
        /// <summary>
        /// Initializes a new instance of the VTextureFontStyle class.
        /// </summary>
        /// <param name="quality">The new Quality value.</param>
        /// <param name="mainEffect">The value of the MainEffect.</param>
        /// <param name="shadowEffect">The value of the ShadowEffect.</param>
        /// <param name="frontEffect">The value of the FrontEffect.</param>
        public VTextureFontStyle(VFontQuality quality, ITextureFontEffect mainEffect, ITextureFontEffect shadowEffect, ITextureFontEffect frontEffect)
            : base(quality)
        {
            // The fields are set directly so the setters' update brackets do not run three times;
            // the single OnUpdate call below follows all three assignments.
            this.mainEffect = mainEffect;
            this.shadowEffect = shadowEffect;
            this.frontEffect = frontEffect;
            OnUpdate();
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 is written after the base data. Deserialize must read back in the same
            // order: base, version, then front, main, shadow.
            serializer.WriteVersion(1);

            serializer.Write(frontEffect);
            serializer.Write(mainEffect);
            serializer.Write(shadowEffect);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            // The order must match Serialize. Each object read is cast to ITextureFontEffect, and
            // a null read leaves the slot disabled.
            frontEffect = (ITextureFontEffect)deserializer.ReadObject();
            mainEffect = (ITextureFontEffect)deserializer.ReadObject();
            shadowEffect = (ITextureFontEffect)deserializer.ReadObject();
        }

        internal override Xml.XmlNode ToXML(Xml.XmlDocument doc)
        {
            Xml.XmlNode style = doc.CreateElement("TextureStyle");
            // Quality is written through its type converter as an invariant string, so the text
            // does not depend on culture; FromXML reads it back with ConvertFromInvariantString.
            style.AppendChild(doc.CreateElement("Quality")).InnerText = System.ComponentModel.TypeDescriptor.GetConverter(this.Quality).ConvertToInvariantString(this.Quality);
            // A null effect produces no element, so FromXML leaves that slot at the null set by
            // the default constructor.
            if (frontEffect != null)
            {
                Xml.XmlNode c = doc.CreateElement("Front");
                frontEffect.ToXML(doc, c);
                style.AppendChild(c);
            }
            if (mainEffect != null)
            {
                Xml.XmlNode c = doc.CreateElement("Main");
                mainEffect.ToXML(doc, c);
                style.AppendChild(c);
            }
            if (shadowEffect != null)
            {
                Xml.XmlNode c = doc.CreateElement("Shadow");
                shadowEffect.ToXML(doc, c);
                style.AppendChild(c);
            }
            return style;
        }


        internal static VTextureFontStyle FromXML(Xml.XmlNodeList nodes)
        {
            VTextureFontStyle style = new VTextureFontStyle();
            if (nodes != null)
                foreach (Xml.XmlNode node in nodes)
                    if (node.NodeType == Xml.XmlNodeType.Element)
                    {
                        ITextureFontEffect effect = null;
                        // The Effect attribute selects the effect class. A missing or unrecognised
                        // value leaves effect null, so a Front, Main or Shadow element with such
                        // an attribute sets that slot to null. For a Quality element the effect is
                        // not used.
                        Xml.XmlAttribute effectAttr = node.Attributes["Effect"];
                        if (effectAttr != null)
                            switch (effectAttr.Value)
                            {
                                case "Sharp": effect = VTextureFontSharpEffect.FromXML(node); break;
                                case "Blur": effect = VTextureFontBlurEffect.FromXML(node); break;
                                case "Outline": effect = VTextureFontOutlineEffect.FromXML(node); break;
                            }

                        // Elements with any other name are skipped. A repeated element overwrites
                        // the earlier value.
                        switch (node.Name)
                        {
                            case "Quality": style.Quality = (VFontQuality)System.ComponentModel.TypeDescriptor.GetConverter(typeof(VFontQuality)).ConvertFromInvariantString(node.InnerText); break;
                            case "Front": style.frontEffect = effect; break;
                            case "Main": style.mainEffect = effect; break;
                            case "Shadow": style.shadowEffect = effect; break;
                        }
                    }
            // The fields were set directly above, so the update runs once here after all elements
            // are read.
            style.OnUpdate();
            return style;
        }

        public override int GetHashCode()
        {
            // The parts are combined by XOR and a null effect contributes 0. Swapping the front
            // and main effects therefore gives the same hash, but Equals still tells the two
            // styles apart.
            return base.GetHashCode() ^
                (frontEffect != null ? frontEffect.GetHashCode() : 0) ^
                (mainEffect != null ? mainEffect.GetHashCode() : 0) ^
                (shadowEffect != null ? shadowEffect.GetHashCode() : 0);
        }

        public override bool Equals(object obj)
        {
            VTextureFontStyle s = obj as VTextureFontStyle;

            // The type check comes first, so base.Equals is reached only for another
            // VTextureFontStyle. Object.Equals treats two nulls as equal and one null as unequal.
            return s != null && base.Equals(obj)
                && Object.Equals(s.frontEffect, frontEffect)
                && Object.Equals(s.mainEffect, mainEffect)
                && Object.Equals(s.shadowEffect, shadowEffect);
        }



        /// <summary>
        /// A new array is built on each call. The "Disabled" entry carries a null type. Display
        /// names differ from the XML names: "Plain" maps to the sharp effect, which XML stores as
        /// "Sharp".
        /// </summary>
        public static VTextureFontEffectDescriptor[] GetEffectDescriptors()
        {
            return new VTextureFontEffectDescriptor[] 
            {
                new VTextureFontEffectDescriptor(null, "Disabled"),
                new VTextureFontEffectDescriptor(typeof(VTextureFontSharpEffect), "Plain"),
                new VTextureFontEffectDescriptor(typeof(VTextureFontBlurEffect), "Blur"),
                new VTextureFontEffectDescriptor(typeof(VTextureFontOutlineEffect), "Outline"),
            };
        }

        public static ITextureFontEffect CreateEffect(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            // Trimming lets a blank or whitespace-only name return null. This is how an empty text
            // field disables a slot.
            name = name.Trim();
            if (name == "")
                return null;
            VTextureFontEffectDescriptor[] desc = GetEffectDescriptors();
            foreach (VTextureFontEffectDescriptor d in desc)
            {
                // Names are matched against descriptor display names, ignoring case, so "blur" or
                // "PLAIN" are both accepted.
                if (String.Compare(d.Name, name, true) == 0)
                    return d.CreateInstance();
            }

            // ParseInternal does not catch this exception, so an unknown name aborts the whole
            // parse.
            throw new FormatException("Unknown Font effect: " + name);
        }

        protected override void ParseInternal(string str)
        {
            if (str == null)
                throw new ArgumentNullException("str");

            // Each field of the comma-separated string is trimmed. The first field is dropped, and
            // the next three fill front, main and shadow in that order. Any further fields are
            // ignored. Slots with no matching field keep their current effect.
            System.Collections.Generic.List<string> p = new System.Collections.Generic.List<string>();
            foreach (string s in str.Split(','))
                p.Add(s.Trim());

            if (p.Count > 0)
                p.RemoveAt(0);	// AA does not concern us

            for (int i = 0; i < 3; ++i)
            {
                if (p.Count == 0)
                    break;

                // The first space-separated word is the effect name and the rest of the field goes
                // to the effect's own Parse. For example, "X, Blur 2, , Outline 1" sets front to
                // Blur parsed from "2", main to null because the field is empty, and shadow to
                // Outline parsed from "1".
                string[] eps = p[0].Split(' ');
                if (eps.Length > 0)
                {
                    ITextureFontEffect e = CreateEffect(eps[0]);
                    if (e != null)
                        e.Parse(p[0].Substring(eps[0].Length).Trim());

                    switch (i)
                    {
                        case 0: frontEffect = e; break;
                        case 1: mainEffect = e; break;
                        case 2: shadowEffect = e; break;
                    }
                }

                // The consumed field is removed, so p[0] is always the next field to handle.
                p.RemoveAt(0);
            }

        }

        /// <summary>
        /// The format and provider arguments are not used. Each effect is formatted through
        /// AppendFormat, and a null effect becomes an empty field, which CreateEffect reads back as
        /// a disabled slot.
        /// </summary>
        public override string ToString(string format, IFormatProvider formatProvider)
        {
            StringBuilder sb = new StringBuilder(base.ToString(null, null));
            sb.Append(" Texture");
            sb.AppendFormat(", {0}", frontEffect);
            sb.AppendFormat(", {0}", mainEffect);
            sb.AppendFormat(", {0}", shadowEffect);
            return sb.ToString();
        }
    }
}
