/*
 * Reads a list of size presets from XML and orders them by size. Load deserializes through one
 * serializer built once in the static constructor, replaces a missing list with an empty array,
 * and then sorts it using SizePreset.CompareTo, which ranks by width and then height.
 */
using System;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

namespace Zalrafen.Config
{
	[System.Xml.Serialization.XmlRootAttribute("SizePresets")]
	public class SizePresets
	{
		[System.Xml.Serialization.XmlElementAttribute("Preset")] 
		public SizePreset[] List;

        private static XmlSerializer xml;
        static SizePresets()
        {
            xml = new XmlSerializer(typeof(SizePresets));
        }

        public static SizePresets Load(Stream stream)
        {
            SizePresets ret = (SizePresets)xml.Deserialize(stream);
            // With no Preset elements the array stays null, so an empty one lets the sort and
            // callers proceed.
            if (ret.List == null) ret.List = new SizePreset[0];
            Array.Sort(ret.List);

            return ret;
        }
	}

	public class SizePreset : IComparable
	{
		[System.Xml.Serialization.XmlAttributeAttribute("W")] 
		public int Width = 0;

		[System.Xml.Serialization.XmlAttributeAttribute("H")] 
		public int Height = 0;

		[System.Xml.Serialization.XmlAttributeAttribute("A")] 
		public string Aspect = null;

		[System.Xml.Serialization.XmlTextAttribute] 
		public string Name = null;

		public SizePreset() { }
		public SizePreset(int w, int h, string aspect, string name)
		{
			this.Width = w;
			this.Height = h;
			this.Aspect = aspect;
			this.Name = name;
		}

		/// <summary>
		/// Matches size only, ignoring Aspect and Name, unlike Equals.
		/// </summary>
		public bool Compare(int w, int h)
		{
			return this.Width == w && this.Height == h;
		}

        public override bool Equals(object obj)
        {
            SizePreset p = obj as SizePreset;
            return 
                p != null &&
                this.Width == p.Width &&
                this.Height == p.Height &&
                this.Aspect == p.Aspect &&
                this.Name == p.Name;
        }

        public override int GetHashCode()
        {
            return (this.Width << 16) | this.Height;
        }

        public override string ToString()
        {
            return string.Format("{0} x {1} {3}", this.Width, this.Height, this.Aspect, this.Name);
        }

        public int CompareTo(object obj)
        {
            SizePreset p = obj as SizePreset;
            if (p == null)
            {
                // Comparing against a non-SizePreset, such as in a mixed array, stops the sort
                // here.
                throw new ArgumentException();
            }

            // Width goes in the upper 16 bits and height in the lower, so 1280x720 gives 83886800
            // and 1280x1024 gives 83887104, and the first sorts earlier.
            int i = p.Width << 16 | p.Height;

            return ((this.Width << 16) | this.Height).CompareTo(i);
        }
    }
}
