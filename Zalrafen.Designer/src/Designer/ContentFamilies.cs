/*
 * Groups the components of a designer container into families, each drawn as one padded rectangle
 * behind its members. ContentFamily holds a family's id and bounds; ContentFamilies keeps one
 * container's families keyed by id and reconciles them with the Family id stored on each
 * component. Bounds are recomputed from the visible members with CalcSize, and Shift moves the
 * family together with its members. On load, GetSurrogateId maps each stored family id to a fresh
 * one per deserializer run, and the mapping is dropped when that run fires Finished.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Serialization;
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;


using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer
{
	/// <summary>
	/// A family of objects, might be visual (objects) or logical (anims, groups)
	/// </summary>
	class ContentFamily
	{
		System.Guid id;
		/// <summary>
		/// Bounds of the family in container coordinates; empty until CalcSize finds a member or
		/// deserialization sets it, and Paint skips an empty one.
		/// </summary>
		System.Drawing.Rectangle rectangle;

		public System.Guid ID { get { return this.id; } }
        public Point Location { get { return this.rectangle.Location; } }
        public Size Size { get { return this.rectangle.Size; } }
        public Rectangle Rectangle { get { return this.rectangle; } }
        public void SetPosition(int x, int y)
        {
            this.rectangle.X = x;
            this.rectangle.Y = y;
        }

		internal ContentFamily(Guid id)
		{
			this.id = id;
		}

		/// <summary>
		/// Lets a family be used wherever a family id is expected; a null family converts to
		/// Guid.Empty, the value that means "no family".
		/// </summary>
		public static implicit operator Guid (ContentFamily cf)
		{
			if (cf == null)
				return Guid.Empty;

			return cf.id;
		}

		/// <summary>
		/// Moves the family rectangle and, by the same offset, the content rectangle and position
		/// of every component in owner whose Family is this id, so members and their frame stay
		/// aligned.
		/// </summary>
		public void Shift(IVContainer owner, int x, int y)
		{
			rectangle.Offset(x, y);

			foreach (IVComponent comp in owner.Components)
			{
				VComponentDT cDT = VComponentDT.Get(comp);

				if (cDT.Family == this.id)
				{
					Rectangle r = cDT.RectangleContent;
					Point p = cDT.Position;

					r.Offset(x, y);
					p.Offset(x, y);

					cDT.RectangleContent = r;
					cDT.Position = p;
				}
			}
		}

		/// <summary>
		/// Sets the rectangle to the union of the non-empty content rectangles of members present
		/// in visibleComponents, grown by 8 on each side. Example: (10,10,20,20) and (40,5,10,10)
		/// give left 10, top 5, right 50, bottom 30, so (10,5,40,25), inflated to (2,-3,56,41).
		/// With a null dictionary, a null owner or no matching member, the rectangle keeps its old
		/// value.
		/// </summary>
		public void CalcSize(IVContainer owner, Dictionary<IVComponent, object> visibleComponents)
		{
			if (visibleComponents == null)
				return;

			// Start at the extreme opposite values so the first rectangle found sets all four
			// edges.
			int left = int.MaxValue;
			int top = int.MaxValue;
			int right = int.MinValue;
			int bottom = int.MinValue;

			if (owner != null)
			{
				bool found = false;

				foreach (IVComponent comp in owner.Components)
				{
					if (visibleComponents.ContainsKey(comp) == true)
					{
						VComponentDT cDT = VComponentDT.Get(comp);

						if (cDT.Family == this.id)
						{
							Rectangle r = cDT.RectangleContent;

							if (r.IsEmpty == false)
							{
								if (r.Left < left)
									left = r.Left;

								if (r.Right > right)
									right = r.Right;

								if (r.Top < top)
									top = r.Top;

								if (r.Bottom > bottom)
									bottom = r.Bottom;

								found = true;
							}
						}
					}
				}

				if (found == true)
				{
					this.rectangle = new System.Drawing.Rectangle(left, top, right - left, bottom - top);
					this.rectangle.Inflate(8, 8);
				}
			}
		}

		public void Paint(Graphics g, Brush bgd, Pen border)
		{
			if (this.rectangle.IsEmpty == false)
			{
                // Fill comes before the border so the outline stays visible on top.
                g.FillRectangle(bgd, this.rectangle);
                g.DrawRectangle(border, this.rectangle);
			}
		}


        #region Serialization/Deserialization

        internal static byte ClassVersion
        {
            get { return 1; }
        }

        private ContentFamily()
        {
        }

        /// <summary>
        /// Writes the id and then X, Y, Width, Height; Deserialize reads them back in exactly this
        /// order.
        /// </summary>
        internal void Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.Write(this.id);

            serializer.Write(this.rectangle.X);
            serializer.Write(this.rectangle.Y);
            serializer.Write(this.rectangle.Width);
            serializer.Write(this.rectangle.Height);
        }

        internal static ContentFamily Deserialize(IDeserializer deserializer, StreamingContext context, byte version)
        {
            ContentFamily cf = new ContentFamily();
            // The stored id is replaced by its surrogate for this run, so components loaded in the
            // same run that carry the same old id can be matched to the same new family.
            cf.id = ContentFamilies.GetSurrogateId(deserializer, deserializer.ReadGuid());

            cf.rectangle = new Rectangle();

            cf.rectangle.X = deserializer.ReadInt32();
            cf.rectangle.Y = deserializer.ReadInt32();
            cf.rectangle.Width = deserializer.ReadInt32();
            cf.rectangle.Height = deserializer.ReadInt32();

            return cf;
        }
        #endregion

	}// END: class ContentFamily

	/// <summary>
	/// List of families, have very experimental nature, might need better and more efficient algorithm than used here
	/// </summary>
	class ContentFamilies : IVSerializable, System.Collections.Generic.IEnumerable<ContentFamily>
	{
		//
		//  PROTECTED
		//

		Dictionary<Guid, ContentFamily> families;
		IVContainer owner;

		/// <summary>
		/// Per deserializer run id, the map from stored family ids to the new ids handed out in
		/// that run; shared by all instances and guarded by a lock on the type.
		/// </summary>
		static Dictionary<Guid, Dictionary<Guid, Guid>> runs = new Dictionary<Guid, Dictionary<Guid, Guid>>();

		/// <summary>
		/// Guid.Empty maps to itself. Otherwise the first call for an old id within a run creates a
		/// new Guid, and later calls with that id in the same run return it again, so one load
		/// yields consistent but fresh ids.
		/// </summary>
		internal static Guid GetSurrogateId(IDeserializer deserializer, Guid oldId)
		{
			if (oldId == Guid.Empty)
				return Guid.Empty;

			lock (typeof(ContentFamilies))
			{
				// Get the content family mapper dictionary for the current deserializer run
				// A new dictionary is create if nececary, and a event added to delete itself when the run is done.
				Dictionary<Guid, Guid> contentFamilyMapper;
				if (runs.TryGetValue(deserializer.RunId, out contentFamilyMapper) == false)
				{
					contentFamilyMapper = new Dictionary<Guid, Guid>();
					runs.Add(deserializer.RunId, contentFamilyMapper);

					// The first lookup in a run subscribes to Finished so the run's map is removed
					// once the run ends.
					deserializer.Finished += new EventHandler(deserializer_Finished);
				}

				// Get the surrogate content family id, if not found create a new
				Guid res;
				if (contentFamilyMapper.TryGetValue(oldId, out res) == false)
				{
					res = Guid.NewGuid();
					contentFamilyMapper.Add(oldId, res);
				}

				return res;
			}
		}

		static void deserializer_Finished(object sender, EventArgs e)
		{
			lock (typeof(ContentFamilies))
			{
				IDeserializer deserializer = sender as IDeserializer;

				if (deserializer != null)
				{
					runs.Remove(deserializer.RunId);
					deserializer.Finished -= new EventHandler(deserializer_Finished);
				}
			}
		}

		

		public IVContainer Owner { get { return this.owner; } }

		/// <summary>
		/// Check if the list cotains a specified family by ID (should be used to avoid to trigger real time calculation )
		/// </summary>
		/// <param name="id">Id of the family</param>
		/// <returns></returns>
		public bool Contains(Guid id)
		{
			return families.ContainsKey(id);
		}

		public ContentFamilies(IVContainer owner)
		{
			this.owner = owner;
			families = new Dictionary<Guid,ContentFamily>();
		}

		/// <summary>
		/// Ignores null and families with an empty id; a family with an id already present replaces
		/// the stored one.
		/// </summary>
		public void Add(ContentFamily cf)
		{
			if (cf != null && cf.ID != Guid.Empty)
				this.families[cf.ID] = cf;
		}


		/// <summary>
		/// Get a family, if not exists, new created one will be created or null will be returned
		/// </summary>
		/// <param name="id"></param>
		/// <param name="createNew"></param>
		/// <returns></returns>
		public ContentFamily this[Guid id, bool createNew]
		{
			// Guid.Empty always yields null. An unknown id yields null unless createNew is true,
			// in which case a new family is created and stored.
			get
			{
				if (id == Guid.Empty)
					return null;

				ContentFamily ret;

				if (families.TryGetValue(id, out ret) == false)
				{
					if (createNew == true)
					{
						ret = new ContentFamily(id);
						this.Add(ret);
					}
					else
						ret = null;
				}

				return ret;
			}
		}

        public static Guid CreateFamilyID(IVContainer container, IVComponent join)
        {
            if (container == null || join == null)
                return Guid.Empty;

            return VComponentDT.Get(container).Families.CreateFamily(new IVComponent [] { join });
        }

		/// <summary>
		/// Components with different parents are left unchanged. If every component already has the
		/// same non-empty family, all of them are set to Guid.Empty and so leave it; otherwise, for
		/// example with families A, A, B, all are assigned the new id.
		/// </summary>
		public ContentFamily CreateFamily(IVComponent[] join)
		{
			Guid id = Guid.NewGuid();
			ContentFamily res = new ContentFamily(id);

			// make other objects join (or remove family)
			if (join != null && join.Length > 0)
			{

				IVContainer owner = null;

				for (int i = 0; i < join.Length; ++i)
				{
					if (i == 0)
						owner = join[i].Parent;
					else if (owner != join[i].Parent)
						return res;
				}

				// all have the same owner, now see if multiple family ids are in use 
				Guid foundID = Guid.Empty;

				for (int i = 0; i < join.Length; ++i)
				{
					if (i == 0)
						foundID = VComponentDT.Get(join[i]).Family;
					else if (foundID != VComponentDT.Get(join[i]).Family)
					{
						foundID = Guid.Empty;
						break;
					}
				}

				if (foundID != Guid.Empty)
					id = Guid.Empty;


				for (int i = 0; i < join.Length; ++i)
					VComponentDT.Get(join[i]).Family = id;

			}

			if (id != Guid.Empty)
			{
				this.Add(res);
				res.CalcSize(this.owner, null);
			}

            // Reconciles the dictionary with the components' Family values after the reassignment
            // above.
            this.Cleanup();

			return res;
		}

        /// <summary>
        /// Remove unused families (cleaning cross from previous crashes, etc )
        /// </summary>
        public static void Cleanup(IVContainer owner)
        {
            if (owner == null)
                return;

            VComponentDT.Get(owner).Families.Cleanup();
        }

        /// <summary>
        /// Collects the family ids used by the owner's components, removes families no component
        /// uses and creates families for used ids that are missing.
        /// </summary>
        public void Cleanup()
        {
            if (this.owner != null)
            {
                Dictionary<Guid, object> used = new Dictionary<Guid, object>();

                foreach (IVComponent comp in owner.Components)
                {
                    VComponentDT cDT = VComponentDT.Get(comp);

                    if (cDT.Family != Guid.Empty)
                        used[cDT.Family] = null;
                }

                // remove not longer used
                int count = families.Count;
                Guid[] keys = new Guid[count];
                // Keys are copied first because removing from a Dictionary while enumerating its
                // Keys throws.
                this.families.Keys.CopyTo(keys, 0);

                for (int i = 0; i < count; ++i)
                    if (used.ContainsKey(keys[i]) == false)
                        this.families.Remove(keys[i]);


                // create missing
                foreach (Guid id in used.Keys)
                {
                    if (this.families.ContainsKey(id) == false)
                    {
                        ContentFamily cf = new ContentFamily(id);
                        this.Add(cf);
                        cf.CalcSize(this.owner, null);
                    }
                }

            }
        }


		public void CalcSizes(Dictionary<IVComponent, object> visibleComponents)
		{
			foreach (ContentFamily fam in this.families.Values)
				fam.CalcSize(this.owner, visibleComponents);
		}

		#region Serilization Implementation
		/// <summary>
		/// Layout is version 1, owner, family count, ContentFamily class version byte, then each
		/// family's own record; Deserialize reads the same sequence.
		/// </summary>
		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);

			serializer.Write(this.owner);

			int count = this.families.Count;
			byte classVersion = ContentFamily.ClassVersion;

			serializer.Write(count);
			serializer.Write(classVersion);

			foreach (ContentFamily cf in this.families.Values)
				cf.Serialize(serializer, context);
		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);

			this.owner = (IVContainer)deserializer.ReadObject();

			// Families already held are discarded, so the dictionary afterwards contains only what
			// was read.
			this.families = new Dictionary<Guid,ContentFamily>();

			int count = deserializer.ReadInt32();
			byte classVersion = deserializer.ReadByte();

			for (int i = 0; i < count; ++i)
			{
				this.Add(ContentFamily.Deserialize(deserializer, context, classVersion));
			}
		}
		#endregion // Serialization

		#region IEnumerator<ContentFamily> Members

		System.Collections.Generic.IEnumerator<ContentFamily> System.Collections.Generic.IEnumerable<ContentFamily>.GetEnumerator()
		{
			return this.families.Values.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.families.Values.GetEnumerator();
		}

		#endregion


	}// END: class ContentFamilies
}
