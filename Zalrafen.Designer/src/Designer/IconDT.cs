/*
 * Finds and caches designer icons for types and members, loading each image from an embedded
 * manifest resource named by a ClassIconAttribute or IconAttribute. An instance holds one of three
 * things: a fixed image, an image looked up from an object's type, or an IDynamicIcon that draws
 * the image again on every read. Two static Hashtables are shared by all instances. Every lookup
 * holds its table's monitor for the whole call, including the resource load, so concurrent lookups
 * wait for each other. A failed load is cached as null, so that key is not tried again.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.Security.Principal;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
  #region class IconDT
  public class IconDT : Zalrafen.Kernel.CModel.IClassIconProvider
  {
    #region Members
    private Image image;
    private bool manualIcon;
    private IDynamicIcon dynamicIcon;
    private static Hashtable classIcons = new Hashtable();
    private static Hashtable resIcons = new Hashtable();
    #endregion

    /// <summary>
    /// A dynamic icon takes priority and is asked afresh on every read, with this wrapper and
    /// Global.Renderer, so its result is never stored in the image field.
    /// </summary>
    public Image Image { get { if (dynamicIcon != null) return dynamicIcon.GetImage(this, Global.Renderer); else return this.image; } }
    public bool IsManualIcon { get { return this.manualIcon; } }
    public bool IsDynamic { get { return dynamicIcon != null; } }

    #region Constructors
    public IconDT()
    {
      this.image = null;
      this.dynamicIcon = null;
    }

    public IconDT(Image image)
    {
      if (image == null) throw new ArgumentNullException("image");

      this.manualIcon = true;
      this.image = image;
    }

    /// <summary>
    /// If the object implements IDynamicIcon, the image field stays null and manualIcon stays
    /// false; otherwise the icon is resolved once from the object's runtime type.
    /// </summary>
    public IconDT(object instance)
    {
      this.dynamicIcon = instance as IDynamicIcon;
      if (!this.IsDynamic) this.image = GetIconFor(instance);
    }
    #endregion

    #region Static: GetClassIcon / GetIcon calls
    public static Image GetIconFor(object instance)
    {
      if (instance == null) return null;
      return GetIconFor(instance.GetType());
    }

    public static Image GetIconFor(Type type)
    {
      if (type == null) return null;
      // Monitor.Enter and the finally block bracket the whole lookup, so a slow assembly load
      // blocks other class-icon lookups.
      Hashtable ht = classIcons;
      Monitor.Enter(ht);
      try
      {
        string n = type.FullName;
        // A hit returns even a cached null, so a type without an icon does not touch reflection
        // again.
        if (classIcons.ContainsKey(n)) return (Image)classIcons[n];

        Image ret = null;
        try
        {
          // TypeDescriptor also sees attributes added through type descriptors, unlike the plain
          // reflection used by the indexed overload.
          ClassIconAttribute cia = TypeDescriptor.GetAttributes(type)[typeof(ClassIconAttribute)] as ClassIconAttribute;
          if (cia != null)
          {
            if (cia.HasIcon)
            {
              Assembly ass = null;
              // The resource is read from the named assembly when one is given, otherwise from the
              // type's own assembly.
              if (cia.IconAssembly != null) ass = Assembly.Load(cia.IconAssembly);
              else ass = type.Assembly;
              ret = Image.FromStream(ass.GetManifestResourceStream(cia.Icon));
            }
          }
        }
        catch
        {
          // Any exception from loading the assembly, opening the stream or decoding the image is
          // swallowed, and the null is cached below.
          ret = null;
        }
        classIcons[n] = ret;

        return ret;
      }
      finally
      {
        Monitor.Exit(ht);
      }
    }

    public Image GetClassIcon(Type type)
    {
      return GetIconFor(type);
    }

    /// <summary>
    /// A class may carry several ClassIconAttributes; index picks the one whose Index matches.
    /// </summary>
    public Image GetClassIcon(Type type, int index)
    {
      if (type == null) return null;
      Hashtable ht = classIcons;
      Monitor.Enter(ht);
      try
      {
        // The "#index" suffix keeps indexed entries apart from plain full-name entries in the
        // shared class-icon table.
        string n = type.FullName + "#" + index;
        if (classIcons.ContainsKey(n)) return (Image)classIcons[n];

        Image ret = null;
        try
        {
          // Inherited attributes are included; the first one with an icon and a matching Index
          // wins.
          foreach (ClassIconAttribute cia in type.GetCustomAttributes(typeof(ClassIconAttribute), true))
          {
            if (cia.HasIcon && cia.Index == index)
            {
              Assembly ass = cia.IconAssembly != null ? Assembly.Load(cia.IconAssembly) : type.Assembly;
              ret = Image.FromStream(ass.GetManifestResourceStream(cia.Icon));
              break;
            }
          }
        }
        catch
        {
          ret = null;
        }
        classIcons[n] = ret;

        return ret;
      }
      finally
      {
        Monitor.Exit(ht);
      }
    }

    public static Image GetIcon(MemberInfo memberInfo)
    {
      if (memberInfo == null) return null;
      // Only the first IconAttribute found, inherited ones included, is used.
      object[] attrs = memberInfo.GetCustomAttributes(typeof(IconAttribute), true);
      if (attrs == null || attrs.Length == 0) return null;
      return GetIcon((IconAttribute)attrs[0]);
    }

    public static Image GetIcon(IconAttribute iconAttr)
    {
      if (iconAttr == null) return null;
      Hashtable ht = resIcons;
      Monitor.Enter(ht);
      try
      {
        // The table is keyed by the attribute object itself rather than by a type name.
        if (resIcons.ContainsKey(iconAttr)) return (Image)resIcons[iconAttr];
        Image img = null;

        try
        {
          Assembly ass = null;
          if (iconAttr.IconAssembly != null) ass = Assembly.Load(iconAttr.IconAssembly);
          else return null; // in wpf author mode, framework stuff isn't instanceated yet!
          img = Image.FromStream(ass.GetManifestResourceStream(iconAttr.Icon));
        }
        catch
        {
          img = null;
        }
        // Add is safe here because the ContainsKey check and this insert happen under the same
        // lock.
        resIcons.Add(iconAttr, img);

        return img;
      }
      finally
      {
        Monitor.Exit(ht);
      }
    }
    #endregion
  }
  #endregion
}
