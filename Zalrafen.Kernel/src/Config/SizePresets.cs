/*
 * Reads size presets from XML, where each Preset element has W, H and A attributes and its text is
 * the name, and returns them sorted by width, then height. Sorting and hashing both pack a size
 * into one int, with width in the upper 16 bits.
 */
using System;
using System.Xml.Serialization;

namespace Zalrafen.Config
{

	[XmlRoot("SizePresets")]
	public class SizePresets
	{
		[XmlElement("Preset")]
		public SizePreset[] List;
        private static XmlSerializer xml;
		
		static SizePresets()
		{
            xml = new XmlSerializer(typeof(SizePresets));
		}

        public static SizePresets Load(System.IO.Stream stream)
        {
            // Array.Sort calls CompareTo on each element, so every preset must be a non-null
            // SizePreset. A document with no Preset elements leaves List null, so it is made empty.
            SizePresets r = (SizePresets)xml.Deserialize(stream);
            if (r.List == null) r.List = new SizePreset[0];
            Array.Sort(r.List);
                
            return r;
        }
	}

    
    public class SizePreset : IComparable
    {
        [XmlAttribute("W")]
        public int Width;
		[XmlAttribute("H")]
        public int Height;
		[XmlAttribute("A")]
        public string Aspect;
		[XmlText]
        public string Name;

        public SizePreset()
        {
        }

		public SizePreset(int w, int h, string aspect, string name)
		{
			this.Width = w;
			this.Height = h;
			this.Aspect = aspect;
			this.Name = name;
		}

        /// <summary>
        /// Matches on size alone, ignoring Aspect and Name, unlike Equals.
        /// </summary>
        public bool Compare(int w, int h)
        {
            return (Width == w) && (Height == h);            
        }

        public override bool Equals(object obj)
        {
            var rhs = obj as SizePreset;
            return (rhs != null) && (Width == rhs.Width) && (Height == rhs.Height) && (Aspect == rhs.Aspect) && (Name == rhs.Name);
        }

        /// <summary>
        /// Equal presets share width and height, so they always hash alike, which keeps this
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return (Width << 16) | Height;
        }

        public override string ToString()
        {
            return string.Format("{0} x {1} : {3}", Width, Height, Aspect, Name);
        }

        public int CompareTo(object obj)
        {
            var rhs = obj as SizePreset;

            if (rhs == null)
                throw new ArgumentException();

            // Packing orders by width, then height, while both stay within 0 to 65535; 1920 x 1080
            // gives 125829120 + 1080 = 125830200.
            var a = (Width << 16) | Height;
            var b = (rhs.Width << 16) | rhs.Height;

            return a.CompareTo(b);
        }
    }
}
