/*
 * Maps a class to an editor, given by type name, together with the name of the editor's base type.
 * The Type overloads store assembly-qualified names. TypeId combines this attribute's own full
 * type name with the base type name cut at its first comma. Attribute collections that merge by
 * TypeId therefore keep one entry per editor base type rather than one per attribute class.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// Attribute for document editor mapping
	/// </summary>
	[AttributeUsage (AttributeTargets.Class)]
	public sealed class VDocumentEditorAttribute : Attribute
	{
		string baseTypeName;

		string typeName;

    /// <summary>
    /// Gets editor base type name.
    /// </summary>
    public string EditorBaseTypeName
    {
      get { return baseTypeName; }
    }

    /// <summary>
    /// Gets editor type name.
    /// </summary>
    public string EditorTypeName
    {
      get { return typeName; }
    }

    string typeId;
    public override object TypeId
    {
      get
      {
        if (typeId == null)
        {
          string j = baseTypeName;
          // For example, "Ns.EditorBase, Asm" becomes "Ns.EditorBase". The result is computed once
          // and cached, and baseTypeName must not be null by then.
          int i = j.IndexOf(',');
          if (i != -1)
          {
            j = j.Substring(0, i);
          }
          typeId = this.GetType().FullName + j;
        }
        return typeId;
      }
    }

    private VDocumentEditorAttribute()
    {
    }

    /// <summary>
    /// Constructs a new VDocumentEditorAttribute.
    /// </summary>
    public VDocumentEditorAttribute(string typeName, string baseTypeName)
    {
      this.typeName = typeName;
      this.baseTypeName = baseTypeName;
    }

        /// <summary>
        /// Constructs a new VDocumentEditorAttribute.
        /// </summary>
        public VDocumentEditorAttribute(string typeName, Type baseType) {
            this.typeName = typeName;
            // baseType must not be null. Its assembly-qualified name is stored, so the first comma
            // in TypeId comes right after the type name.
            this.baseTypeName = baseType.AssemblyQualifiedName;
        }

        public VDocumentEditorAttribute(Type type, Type baseType) {
            this.typeName = type.AssemblyQualifiedName;
            this.baseTypeName = baseType.AssemblyQualifiedName;
        }

	  public override bool Equals (object obj)
	  {
	    if (obj == this) return true;
	    VDocumentEditorAttribute other = obj as VDocumentEditorAttribute;
	    return other != null && other.typeName == typeName && other.baseTypeName == baseTypeName;
	  }

	  public override int GetHashCode ()
	  {
	    return base.GetHashCode ();
	  }
	}
}
