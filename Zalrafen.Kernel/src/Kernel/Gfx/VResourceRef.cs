using System;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// This is a weak remote managed reference to an renderer resource.
	/// The generation number protects the referenc to be evaluated after
	/// a resource is recycled e.g. due to memory pressuring
	/// </summary>
	/// <typeparam name="T">Type of resource, must be a class derived from <see cref="VResource"/></typeparam>
	public struct VResourceRef<T> where T : VResource
	{
		
		/// <summary>
		/// This is a "weak" reference to the resource. It weak because 
		/// the reference can become invalid if the ressource is deleted.
		/// </summary>
		public T Resource;

		/// <summary>
		/// Generation number of weak referenz which can be checked against
		/// the resource object
		/// </summary>
		public ushort Generation;


		/// <summary>
		/// Constructor of a resource reference
		/// </summary>
		/// <param name="resource">resource for the new reference</param>
		public VResourceRef(T resource)
		{
			this.Resource = resource;
			// A null resource gets generation 0, so all null references compare equal.
			if (resource != null) this.Generation = resource.Generation;
			else this.Generation = 0;
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			int generation = 0;
			if (this.Resource != null) generation = this.Resource.GetHashCode();
			// Shifting by 15 moves the generation into the higher bits so it disturbs different
			// bits from the resource hash; a null resource contributes 0.
			return generation ^ this.Generation << 15;
		}

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			if (!(obj is VResourceRef<T>)) return false;

			VResourceRef<T> v2 = (VResourceRef<T>)obj;
			// Equal only when both the same object and the same generation are held, so a
			// reference taken before the resource's generation changed stays distinct from a newer
			// one.
			return (v2.Resource == this.Resource && 
				v2.Generation == this.Generation);
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return string.Format("REF TO {0} as generation [{1}]", this.Resource, this.Generation);
		}

		/// <summary>
		/// "dereferences" the weak reference to a hard reference which is easier to
		/// handle in cases where the reference index integrity can be assumed
		/// </summary>
		/// <param name="res">Weak reference to derefernce</param>
		/// <returns>A reference to the resource</returns>
		public static implicit operator T(VResourceRef<T> res)
		{
			// Returns the stored object without comparing Generation, so a stale reference still
			// yields the resource.
			return res.Resource;
		}
	}
}
