/*
 * Provides a descriptor that pairs an effect Type with a display name and can create an instance
 * of it. It also defines the stateless sharp texture-font effect, which fills the geometry it is
 * given with solid white. That effect stores only a version marker in binary form and an Effect
 * attribute in XML.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Xml;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Fonts
{
	public class VTextureFontEffectDescriptor
	{
		Type type;
		string name;

		public Type Type
		{
			get { return type; }
		}

		public string Name
		{
			get { return name; }
		}

		public VTextureFontEffectDescriptor (Type type, string name)
		{
			this.type = type;
			this.name = name;
		}

		/// <summary>
		/// Hashes on type alone, which every successful Equals path compares, so equal descriptors
		/// share a hash.
		/// </summary>
		public override int GetHashCode()
		{
		    return type == null ? 0 : type.GetHashCode();
		}

		/// <summary>
		/// Matches another descriptor when both type and name agree, or a bare Type equal to this
		/// type; null matches only a descriptor whose type is null.
		/// </summary>
		public override bool Equals(object obj)
		{
			VTextureFontEffectDescriptor o = obj as VTextureFontEffectDescriptor;
			if (o != null)
				return o.type == type && o.name == name;

			Type t = obj as Type;
			return (t != null || obj == null) && t == type;
		}

		public override string ToString()
		{
			return name;
		}

		/// <summary>
		/// Activator.CreateInstance needs a parameterless constructor on the type, and throws
		/// rather than returning null when there is none.
		/// </summary>
		public ITextureFontEffect CreateInstance()
		{
			if (type == null)
				return null;

			return (ITextureFontEffect)Activator.CreateInstance (type);
		}
	}

	[Editor ("Zalrafen.Designer.Fonts.VTextureFontSharpEffectControl, Zalrafen.Designer", "Zalrafen.Designer.Fonts.ITextureFontEffectEditor, Zalrafen.Designer")]
	public struct VTextureFontSharpEffect : ITextureFontEffect, ICloneable, IVSerializable
	{
		/// <summary>
		/// The struct carries no state, so every instance hashes to 0 and any two compare equal.
		/// </summary>
		public override int GetHashCode ()
		{
			return 0;
		}

		public override bool Equals(object obj)
		{
			return obj is VTextureFontSharpEffect;// dumb struct, only same type are equal. 
		}

		public override string ToString ()
		{
			return "Plain";
		}

		object ICloneable.Clone ()
		{
			return Clone ();
		}

		public BitmapEffect GetBitmapEffect (double effectScale)
		{
			return null;
		}

		public bool HasBitmapEffect
		{
			get { return false; }
		}		

		/// <summary>
		/// Fills the geometry with solid white and no outline; effectScale has no effect here.
		/// </summary>
		public void DrawGeometry (DrawingContext drawingContext, Geometry geometry, double effectScale)
		{
			drawingContext.DrawGeometry (Brushes.White, null, geometry);
		}
		
		public void Parse (string str)
		{
			// no params
		}


		public ITextureFontEffect Clone ()
		{
			return new VTextureFontSharpEffect ();
		}

		// IVSerializable Members
		void IVSerializable.Serialize (ISerializer serializer, StreamingContext context)
		{
			// Only the version marker is stored, and Deserialize reads back just that.
			serializer.WriteVersion (1);			
		}

		void IVSerializable.Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion (1);
		}

		void ITextureFontEffect.ToXML (XmlDocument doc, XmlNode node)
		{
			node.Attributes.Append (doc.CreateAttribute ("Effect")).InnerText = "Sharp";
		}

		internal static ITextureFontEffect FromXML (XmlNode n)
		{
			return new VTextureFontSharpEffect ();
		}
	}
}
