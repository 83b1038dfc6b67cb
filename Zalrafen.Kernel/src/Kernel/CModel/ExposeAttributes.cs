using System;
using System.ComponentModel;
namespace Zalrafen.Kernel.CModel
{
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using Zalrafen.Kernel.IO;

	/// <summary>
	/// What an exposed property shows instead of the inner property's own attributes: each value
	/// counts only when its Use_ flag is set.
	/// </summary>
	[Serializable]
	public struct ExposeAttributes : IVSerializable
	{
		/// <summary>Stands for "no value" (e.g. no default) where null is a value.</summary>
		public static readonly object NO_VALUE = new object();

		public bool Use_Name;
		public string Name;
		public bool Use_Category;
		public string Category;
		public bool Use_Description;
		public string Description;
		public bool Use_TabName;
		public string TabName;
		public bool Use_Default;
		public object Default;
		public bool Use_Edit;
		public object Min;
		public object Max;
		public object Step;
		public MinMaxDisplayMode Display;
		/// <summary>With Use_Edit: the property is edited as a percentage.</summary>
		public bool Percentage;

		/// <summary>Whether any attribute is set.</summary>
		public bool Use
		{
			get { return Use_Name || Use_Category || Use_Description || Use_TabName || Use_Default || Use_Edit; }
		}

		/// <summary>
		/// A copy in which the attributes not set here are taken from <paramref name="property"/>'s
		/// descriptor, so that the copy shows the property as it looks now.
		/// </summary>
		public ExposeAttributes CopyFrom(VProperty property)
		{
			ExposeAttributes r = this;
			var pd = property?.PropertyDescriptor;
			if (pd == null) return r;
			if (!r.Use_Name) { r.Name = pd.Name; r.Use_Name = true; }
			if (!r.Use_Category) { r.Category = pd.Category; r.Use_Category = true; }
			if (!r.Use_Description) { r.Description = pd.Description; r.Use_Description = true; }
			if (!r.Use_TabName) { r.TabName = pd.TabName; r.Use_TabName = true; }
			return r;
		}

		/// <summary>
		/// A copy in which the attributes that equal <paramref name="property"/>'s own are unset
		/// again, so that they follow the property.
		/// </summary>
		public ExposeAttributes InheritFrom(VProperty property)
		{
			ExposeAttributes r = this;
			var pd = property?.PropertyDescriptor;
			if (pd == null) return r;
			if (r.Use_Name && r.Name == pd.Name) { r.Use_Name = false; r.Name = null; }
			if (r.Use_Category && r.Category == pd.Category) { r.Use_Category = false; r.Category = null; }
			if (r.Use_Description && r.Description == pd.Description) { r.Use_Description = false; r.Description = null; }
			if (r.Use_TabName && r.TabName == pd.TabName) { r.Use_TabName = false; r.TabName = null; }
			return r;
		}

		/// <summary>The attributes that stand for the values set here.</summary>
		public IEnumerable<Attribute> CreateAttributes()
		{
			if (Use_Category) yield return new CategoryAttribute(Category);
			if (Use_Description) yield return new DescriptionAttribute(Description);
			if (Use_TabName) yield return new TabNameAttribute(TabName);
			if (Use_Default && Default != NO_VALUE) yield return new DefaultValueAttribute(Default);
			if (Use_Edit && (Min != null || Max != null || Step != null))
			{
				var mm = new MinMaxAttribute(Min, Max, Step);
				if (Display != MinMaxDisplayMode.Unset) mm.DisplayMode = Display;
				yield return mm;
			}
			if (Use_Edit && Percentage) yield return new PercentageAttribute();
		}

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(2);
			serializer.Write(Use_Name); serializer.Write(Name);
			serializer.Write(Use_Category); serializer.Write(Category);
			serializer.Write(Use_Description); serializer.Write(Description);
			serializer.Write(Use_TabName); serializer.Write(TabName);
			serializer.Write(Use_Default); serializer.Write(Default == NO_VALUE ? null : Default);
			serializer.Write(Use_Edit); serializer.Write(Min); serializer.Write(Max); serializer.Write(Step);
			serializer.Write((int)Display);
			serializer.Write(Percentage);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			int version = deserializer.ReadVersion(2);
			Use_Name = deserializer.ReadBoolean(); Name = deserializer.ReadString();
			Use_Category = deserializer.ReadBoolean(); Category = deserializer.ReadString();
			Use_Description = deserializer.ReadBoolean(); Description = deserializer.ReadString();
			Use_TabName = deserializer.ReadBoolean(); TabName = deserializer.ReadString();
			Use_Default = deserializer.ReadBoolean(); Default = deserializer.ReadObject();
			Use_Edit = deserializer.ReadBoolean(); Min = deserializer.ReadObject(); Max = deserializer.ReadObject(); Step = deserializer.ReadObject();
			Display = (MinMaxDisplayMode)deserializer.ReadInt32();
			Percentage = version >= 2 && deserializer.ReadBoolean();
		}
	}
}
