using System;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// Reserves a <tag> for this property for the exclusive Hint usage of e.g. 
	/// conditionals or events.
	/// 
	/// NOTE: This isn't abstract, so that we can define attributes that react 
	/// neutral to conditions etc.
	/// 
    /// NOTE: Be sure not to duplicate tags in same obj
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public sealed class DynamicHintTagAttribute : Attribute
	{
		string tag;
		public string Tag { get { return this.tag; } }

		public DynamicHintTagAttribute(string tag)
		{
			// Rejecting null here lets Equals and GetHashCode use tag without null checks.
			if (tag == null) throw new ArgumentNullException("DynamicHintTagAttribute.tag");
			this.tag = tag;
		}

		public override bool Equals(object obj)
		{
			DynamicHintTagAttribute attr = obj as DynamicHintTagAttribute;
			// Equality depends only on the tag and is case-sensitive, so two attributes with the
			// same tag are treated as duplicates.
			if (attr != null)
				return attr.tag == tag;

			return false;
		}

		public override int GetHashCode()
		{
			return tag.GetHashCode();
		}
	}
}
