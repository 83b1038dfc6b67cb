/*
 * Marks a class with the binding transformer type to use and finds a transformer instance for any
 * component type. The per-attribute lookup creates one instance per transformer type with its
 * parameterless constructor and keeps it in a static table. A failed creation is recorded with a
 * sentinel so it is not tried again. The static lookup keeps one result per component type and
 * tries, in order, this attribute, the legacy property attribute, the legacy event attribute and a
 * custom transformer attribute. Both caches are created lazily and are only read or written under
 * the same lock.
 */
using System;
using Zalrafen.Kernel.MetaData;
using System.Collections;

namespace Zalrafen.Kernel.CModel
{
	[AttributeUsage (AttributeTargets.Class)]
	public class BindingTransformerAttribute : Attribute
	{
		private Type bindingTransformer;

		public Type BindingTransformer
		{
			get { return bindingTransformer; }
			set { bindingTransformer = value; }
		}

	  /// <summary>
	  /// The field is assigned before validation. A null type throws ArgumentNullException, and a
	  /// type not assignable to BindingTransformerBase throws ArgumentException, so GetTransformer
	  /// can cast whatever it creates.
	  /// </summary>
	  public BindingTransformerAttribute (Type bindingTransformer)
		{
			this.bindingTransformer  = bindingTransformer;
			if (this.bindingTransformer == null)
				throw new ArgumentNullException ("bindingTransformer");
			if (!typeof (BindingTransformerBase).IsAssignableFrom (this.bindingTransformer))
				throw new ArgumentException (string.Format ("type {0} must derive from BindingTransformerBase", bindingTransformer));
		}

		/// <summary>
		/// Equality and the hash both depend only on the transformer type, so the two stay
		/// consistent.
		/// </summary>
		public override bool Equals (object obj)
		{
			BindingTransformerAttribute o = obj as BindingTransformerAttribute;
			return (o != null && o.bindingTransformer == bindingTransformer);
		}

	  public override int GetHashCode ()
	  {
	    return bindingTransformer.GetHashCode ();
	  }

		public BindingTransformerBase GetTransformer ()
		{
			// The static lookup below takes the same lock, so both lazily created tables are
			// guarded together.
			lock (typeof (BindingTransformerAttribute))
			{
				if (transformers == null)
					transformers = new Hashtable();

				// A missing entry means creation was never attempted. A FAILED entry means the
				// constructor threw, and the method returns null without retrying. Because the
				// table is keyed by type, every attribute naming the same transformer type shares
				// one instance.
				object o = transformers[this.bindingTransformer];
				if (o == null)
				{
					try 
					{
						o = (BindingTransformerBase)Activator.CreateInstance (bindingTransformer); 
					}
          catch { o = FAILED; }

          transformers[this.bindingTransformer] = o;
				}
				return o == FAILED ? null : (BindingTransformerBase)o;
			}
		}

    private static Hashtable transformers;
    /// <summary>
    /// Placeholder stored in place of a transformer whose construction threw. It is matched by
    /// reference identity in GetTransformer.
    /// </summary>
    private static object FAILED = new object();

    private static Hashtable forType;

		public static BindingTransformerBase GetTransformer (Type type)
		{
			lock (typeof (BindingTransformerAttribute))
			{
				if (forType == null)
					forType = new Hashtable();

				// cached ?
				BindingTransformerBase bt = (BindingTransformerBase)forType[type];
				// Only non-null results are cached, so a type with no transformer is searched
				// again on every call.
				if (bt != null)
					return bt;

			  {// look for a binding transformer
			    // Inherited attributes count because of the true argument. When several are found,
			    // only the first is used.
			    object[] attrs = type.GetCustomAttributes(typeof(BindingTransformerAttribute), true);
          if (attrs.Length > 0)
          {
            BindingTransformerAttribute bta = (BindingTransformerAttribute)attrs[0];
            bt = bta.GetTransformer();
            forType[type] = bt;
            return bt;
          }
        }

        {// look for a legacy binding transformer
          object[] attrs = type.GetCustomAttributes(typeof(PropertyBindingTransformerAttribute), true);
          if (attrs.Length > 0)
          {
            PropertyBindingTransformerAttribute pbt = (PropertyBindingTransformerAttribute)attrs[0];
            // The legacy property transformer gets the component type as well as the attribute's
            // data.
            bt = new PropertyBindingTransformerAttribute.PropertyBindingTransformer(pbt, type);
            forType[type] = bt;
            return bt;
          }
        }

        {// look for a legacy binding transformer
          object[] attrs = type.GetCustomAttributes(typeof(EventBindingTransformerAttribute), true);
          if (attrs.Length > 0)
          {
            EventBindingTransformerAttribute ebt = (EventBindingTransformerAttribute)attrs[0];
            bt = new EventBindingTransformerAttribute.EventBindingTransformer(ebt);
            forType[type] = bt;
            return bt;
          }
        }

        {// look for a custom binding transformer
          object[] attrs = type.GetCustomAttributes(typeof(CustomTransformerAttribute), true);
          if (attrs.Length > 0)
          {
            CustomTransformerAttribute ctb = (CustomTransformerAttribute)attrs[0];
            // A null result from CreateTransformer is neither cached nor returned, and the search
            // ends with null.
            bt = ctb.CreateTransformer();

            if (bt != null)
            {
              forType[type] = bt;
              return bt;
            }
          }
        }

        // none found ?
        return null;
      }
    }
  }



    public abstract partial class BindingTransformerBase
    {
        /// <summary>
        /// Contract implemented by every transformer that GetTransformer returns. The partial
        /// counterpart adds static helpers with the same names, which work from an InterfaceDecl's
        /// member pairs.
        /// </summary>
        public abstract bool CanTransform(ICollection bindings);
        public abstract bool CanUntransform(IVComponent component);
        public abstract ICollection FilterBindings(ICollection bindings);
        public abstract void Transform(ICollection bindings, IVComponent component);
        public abstract void Untransform(IVComponent component);
        public abstract void Rename(string input, string output);

        public virtual bool CanTransformAll { get { return false; } }
    }
}
