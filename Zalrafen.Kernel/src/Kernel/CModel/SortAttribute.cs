/*
 * An attribute holding an integer Value and a Group, with Group 0 when omitted; two instances are
 * equal only when both match.
 */
using System;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
    #region Sort

    [AttributeUsage(AttributeTargets.All)]
	public class SortAttribute : Attribute
	{
		public int Value { get; private set; }
		public int Group { get; private set; }

		public SortAttribute(int value, int group = 0)
		{
			Value = value;
			Group = group;
		}

        /// <summary>
        /// Hashes on Value alone, so (5, 0) and (5, 1) share a hash, but Equals still tells them
        /// apart.
        /// </summary>
        public override int GetHashCode()
        {
            return Value;
        }
        public override bool Equals(object obj)
        {
            SortAttribute a = obj as SortAttribute;
            return (a != null) && (a.Value == Value) && (a.Group==Group);
        }
	}

	#endregion
}
