using System;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Attribute that indicates whether this is expanded as default (usally if it has subproperties).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]

    public class VExpandable : Attribute
 {
    /// <summary>
    /// Default is the same object as No, so an attribute that is neither expandable nor expanded
    /// counts as the default.
    /// </summary>
    public static readonly VExpandable No = new VExpandable(false);
    public static readonly VExpandable Yes = new VExpandable(true);

    public static readonly VExpandable Default = No; 

 	bool expandable;
     bool defaultExpanded;

     /// <summary>
     /// Gets property is expandable.
     /// </summary>
        public bool Expandable 
        {
 		get { return expandable; }
 	}

     /// <summary>
     /// Gets default expanded value of property.
     /// </summary>
        public bool DefaultExpanded
        {
 		get { return defaultExpanded; }
 	}

        /// <summary>
        /// Constructs a new VExpandable.
        /// </summary>
        public VExpandable(bool expandable) : this(expandable, false) {
 	}

        /// <summary>
        /// Constructs a new VExpandable.
        /// </summary>
        public VExpandable(bool expandable, bool defaultExpanded)
        {
 		this.expandable = expandable;
 		this.defaultExpanded = defaultExpanded;
 	}

	  public override bool Equals (object obj)
	  {
	    if (obj == this) return true;
	    VExpandable other = obj as VExpandable;
	    if (other == null) return false;
	    return other.expandable == expandable && other.defaultExpanded == defaultExpanded;
	  }

	  public override int GetHashCode ()
	  {
	    // Adding the two flags makes (true, false) and (false, true) hash the same, which only
	    // costs collisions.
	    return expandable.GetHashCode () + defaultExpanded.GetHashCode ();
	  }

	  public override bool IsDefaultAttribute ()
	  {
	    return Equals(Default);
	  }
	}
}
